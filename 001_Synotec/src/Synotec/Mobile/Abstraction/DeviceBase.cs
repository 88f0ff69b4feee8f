/*
 * Defines the platform-neutral device surface the mobile app talks to. Subclasses fill in the
 * screen and hardware facts and implement abstract hooks for NFC, notifications, images, sounds
 * and icon caching, while a few behaviours are shared here. NFC results flow through three stored
 * callbacks: a caller registers them with the Set methods, platform code reports through the Raise
 * methods, and the Clear methods drop them. Several members read AppConfig.DeviceInfo rather than
 * this instance, so they act on whichever device is configured globally there. Push-notification
 * setup is throttled here and passed to the subclass through OnEnsurePns.
 */
using Android.Content;
using Android.Util;
using Synotec.Common;
using Synotec.Common.ServiceModel;
using Synotec.Common.ServiceModel.Screens;
using Synotec.Common.Utils;
using Synotec.Mobile.Models;
using Synotec.Mobile.Presenters;
using Synotec.Mobile.UI;
using Synotec.Mobile.Utils;

namespace Synotec.Mobile.Abstraction;

public abstract class DeviceBase
{
    public abstract bool HasSDCard { get; }
    public bool IsTablet { get; protected set; }
    public bool IsTouchEnabled { get; protected set; } = true;
    public bool MouseOnly { get; set; }
    public bool HasCamera { get; set; } = true;

    /// <summary>
    /// Yields the enum member's name as a string: SyncTick after a good connection and SyncCross
    /// otherwise. The flag starts true, so the tick shows before any connection has been tried.
    /// </summary>
    public string LastConnectionIcon => this.LastConnectionOk ? SystemIcon.SyncTick.ToString() : SystemIcon.SyncCross.ToString();
    public bool LastConnectionOk { get; set; } = true;
    public virtual bool IsLandscape { get; protected set; }
    /// <summary>
    /// Both read the globally configured device's screen size, not this instance's; for example a
    /// 720-wide screen counts as wide and a 600-high one as short.
    /// </summary>
    public bool IsWide => AppConfig.DeviceInfo.ScreenWidth > 700;		// really fat screens
    public bool IsShort => AppConfig.DeviceInfo.ScreenHeight < 640;	// landscape width of a typical phone

    public int ScreenHeight { get; protected set; } //physical pixels
    public int ScreenWidth { get; protected set; }
    public int VerticalScrollBarWidth { get; protected set; } //physical pixels
    public int HorizontalScrollBarHeight { get; protected set; } //physical pixels
    public FlexSpacing ScreenInsets { get; protected set; }
    public string Hardware { get; protected set; }
    public string Alias { get; protected set; }

    public abstract Synotec.Common.DeviceOS OS { get; }
    public abstract bool IsBatteryUnrestricted { get; }
    public abstract string OSVersion { get; }
    public abstract bool HasInternetConn(IContext context);

    /// <summary>
    /// Callback slot for NFC reads: the dictionary is the captured data, and the bool is true when
    /// SetNFCCaptured invokes a callback it is replacing and false from RaiseNFCCaptured.
    /// </summary>
    private Action<Dictionary<string, string>?, bool>? NFCCaptured;
    private Action? NFCTimedOut;
    private Action? NFCCancelled;
    public Action? NFCNotEnabled { get; set; }
    public void SetNFCCaptured(Action<Dictionary<string, string>?, bool> nfcCaptured)
    {
        // The outgoing callback gets null and true, so a caller still waiting on an earlier read
        // is told it ended before the new callback is stored.
        NFCCaptured?.Invoke(null, true); //cancel any previous call
        NFCCaptured = nfcCaptured;
    }
    public void SetNFCTimedOut(Action nfcTimedOut)
    {
        NFCTimedOut = nfcTimedOut;
    }
    public void SetNFCCancelled(Action nfcCancelled)
    {
        NFCCancelled = nfcCancelled;
    }
    public void ClearNFCCaptured()
    {
        NFCCaptured = null;
    }
    public void ClearNFCTimedOut()
    {
        NFCTimedOut = null;
    }
    public void ClearNFCCancelled()
    {
        NFCCancelled = null;
    }

    public abstract void ReadNFC(IContext context, string mimeType, Action onTimeout, int timeoutSeconds);
    public abstract void WriteNFC(IContext context, string mimeType, string value, bool lockOnWrite, Action onTimeout, int timeoutSeconds);
    public abstract bool TryCancelNFC();

    public abstract void RestartNotificationPolling();
    public abstract void ShowNotification(string title, string body, bool playSound = false, string url = null, int expirySecs = 5, bool replaceable = true);

    public virtual string GetBatteryMessage()
    {
        return string.Empty;
    }

    /// <summary>
    /// The three Raise methods invoke the callbacks stored on AppConfig.DeviceInfo, so platform
    /// code can report through any instance and still reach the registered handlers; a missing
    /// callback is ignored.
    /// </summary>
    public void RaiseNFCCaptured(Dictionary<string, string>? value)
    {
        AppConfig.DeviceInfo.NFCCaptured?.Invoke(value, false);
    }
    public void RaiseNFCTimedOut()
    {
        AppConfig.DeviceInfo.NFCTimedOut?.Invoke();
    }
    public void RaiseNFCCancelled()
    {
        AppConfig.DeviceInfo.NFCCancelled?.Invoke();
    }

    /// <summary>
    /// Appends text only while the current presenter is in its busy state; any exception thrown
    /// while reaching it is swallowed.
    /// </summary>
    public void TryUpdateBusyMessage(string message)
    {
        try
        {
            var presenter = AppConfig.Navigation.CurrentPresenter;
            if (presenter is { IsBusy: true })
            {
                presenter.AppendBusy(message);
            }
        }
        catch
        {
            // let's not worry if this goes wrong - it's just internal state
        }
    }
    /// <summary>
    /// Falls back to Guid.Empty when there is no support login or its DeviceId fails HasValue;
    /// being virtual, a subclass can supply its own id.
    /// </summary>
    public virtual Guid GetDeviceId()
    {
        return AppConfig.SupportLogin != null && AppConfig.SupportLogin.DeviceId.HasValue()
            ? AppConfig.SupportLogin.DeviceId
            : Guid.Empty;
    }

    /// <summary>
    /// Returns false without calling the subclass when AppConfig.User is null or the last check was
    /// under five minutes ago, otherwise whatever OnEnsurePns returns. The timestamp is written
    /// before OnEnsurePns runs, so even a failing or false result blocks further attempts for five
    /// minutes; a check at 10:00 makes calls until 10:05 return false.
    /// </summary>
    public bool EnsurePns()
    {
        if (AppConfig.User == null) return false;

        if (AppConfig.User.LastPnsCheck > Synotec.Common.CoreTime.Now.AddMinutes(-5)) return false;
        AppConfig.User.LastPnsCheck = Synotec.Common.CoreTime.Now;

        return this.OnEnsurePns();
    }

    public abstract void ResizeImageFile(string filePath, int maxSize);
    public abstract void ScaleImageAndAddMetaData(string filePath, GeoPosition gpsInfo, int imgResizeTo = 800);
    public abstract void CopyToGallery(IContext context, string filePath);
    protected abstract bool OnEnsurePns();

    public virtual void CropImageWhiteSpace(string path) { }

    public abstract string AppBuildVersion { get; protected set; }
    public abstract string SavedPassword { get; set; }

    public abstract void RemoveFromIconCache(string iconName);
    public abstract void PurgeIconCache();

    public abstract void PlaySound(DeviceSound sound);

    public abstract ImageWatermarker GetWatermarker();
    public abstract QrCode GetQrGenerator();
}

/// <summary>
/// Settings a platform watermarker reads when stamping an image; TextFn is a function, so the text
/// is produced at the moment ApplyToFile runs.
/// </summary>
public abstract class ImageWatermarker
{
    public Func<string> TextFn { get; set; }
    public string BgColor { get; set; }
    public ScreenDesignFontStyle Style { get; set; }
    public ScreenDesignAlignment Alignment { get; set; }
    public bool EnableWatermarkStrokeOutline { get; set; }

    public abstract void ApplyToFile(string filePath, bool considerPortraitInverted = true, bool saveImagePath = false, bool silent = true);
    public abstract void ClearInstance();
}
public abstract class QrCode
{
    /// <summary>
    /// Fixed 1080 by 1080 pixel size for generated QR images.
    /// </summary>
    public const int WIDTH = 1080;
    public const int HEIGHT = 1080;

    public abstract string GenerateQrCode(string qrText, string bgColor, string fgColor);
}
