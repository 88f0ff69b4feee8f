/*
 * Turns the form answer's text into a QR code image and keeps it as the widget's binary file. The
 * code is generated when the presenter initialises, and again through a background scheduler,
 * created with 500, whenever the answer data changes. An empty answer deletes the file and shows a
 * not-found icon instead. Otherwise the image is generated in the configured colours, resized,
 * checked for size and copied under a name built from a timestamp. GetAnswer reports that name
 * only while the file exists, and disposing the presenter also disposes the scheduler.
 */
using System.Security.Cryptography;
using Synotec.Common;
using Synotec.Common.ServiceModel.Screens;
using Synotec.Common.Utils;
using Synotec.Mobile.Pages.FormWidgets;
using Synotec.Mobile.UI;
using NRosa.Core.Model;
using NRosa.Core.Model.Data;
using NRosa.Form.Api;
using ServiceStack;

namespace Synotec.Mobile.Presenters.FormWidgets;

public class QRWidgetPR : BinaryWidgetPR<QRVWidget>
{
    public string qrBackgroundColor;

    public string qrForegroundColor;

    private BackgroundScheduler _dynamicQrScheduler;
    
    public string Icon { get; set; }

    public QRWidgetPR(FormEntryPrompt model, FormPR parent) : base(model, parent)
    {
        _dynamicQrScheduler = parent.BgWorker.GetScheduler(GenerateQrCode, 500);
        qrBackgroundColor = Model.FormElement.GetAttributeValue("qrBackground") ?? "#FFFFFF";
        qrForegroundColor = Model.FormElement.GetAttributeValue("qrForeground") ?? "#000000";
    }

    protected override void InitialiseView()
    {
        base.InitialiseView();
        
        VView.QRImage.Set(
            pathFn: _ => BinaryPath,
            visibleFn: _ => true,
            isReadOnlyFn: _ => IsReadOnly,
            iconFn: _ => Icon,
            tappedThrottleTimeoutMsOverride: 1000,
            autoFitToScreen: true);
        
        VView.UpdateUI();
    }

    public override void Initialise()
    {
        base.Initialise();
        GenerateQrCode();
    }

    public void GenerateQrCode()
    {
        if (Model.AnswerText.IsNullOrEmpty())
        {
            DeleteBinary();
            Icon = SystemIcon.NotFound.ToString();
            VView.UpdateUI();
            return;
        }

        if (Model.AnswerText == _binaryName && AppConfig.FileSystem.FileExists(BinaryPath)) return;

        Icon = string.Empty;
        var qrCodeImage = D.GetQrGenerator()
            .GenerateQrCode(Model.AnswerText, qrBackgroundColor, qrForegroundColor);

        // An empty string from the generator means no image was produced, so the current file is
        // kept and nothing is stored.
        if (qrCodeImage == string.Empty)
            return;
        
        D.ResizeImageFile(qrCodeImage, Parent.ImgResizeTo);
        SetBinaryData(qrCodeImage);
    }

    public override void RefreshWidget(FormElementStateChange changeFlag)
    {
        base.RefreshWidget(changeFlag);
        if (changeFlag == FormElementStateChange.None)
        {
            if (IgnoreDataChange) return;
            // While the screen is being saved, the scheduler is asked to run now so the QR file
            // matches the answer before the save. Otherwise the run is only scheduled.
            _dynamicQrScheduler?.ScheduleOrRunNow(runNow: Parent.IsSavingCurrentScreen);
            VView.UpdateUI();
        }
    }

    /// <summary>
    /// Clearing is turned off; the image follows the answer text instead.
    /// </summary>
    protected override bool CanClear => false;

    public bool ImageVisible => Model != null && BinaryPath.HasValue();

    public bool IsReadOnly => Model.IsReadOnly;
    
    protected override void UpdateBinaryUI() => VView.QRImage.UpdateUI();

    /// <summary>
    /// Returns null when there is no name or the file is missing, so a deleted image counts as no
    /// answer.
    /// </summary>
    public override IAnswerData? GetAnswer()
    {
        StringData answer = null;
        if (_binaryName.HasValue() && AppConfig.FileSystem.FileExists(BinaryPath))
            answer = new StringData(_binaryName);

        return answer;
    }
    
    public override void SetBinaryData(string result)
    {
        if (result.HasValue())
        {
            // A file that is too large raises an alert and is not stored; the previous file stays
            // in place.
            var sizeCheck = IsFileTooLarge(result);
            if (sizeCheck.Failed)
            {
                Parent.ShowAlert(sizeCheck.Message.ToString());
                return;
            }
        }

        SetFile(result);
        IsWaitingForData = false;
        HandleAnswerChangedOnBgWorker(true, false, validateConstraintsInline: false);
    }

    protected override void SetFile(string filePath)
    {
        // The previous file is deleted first, even when the new path is null and the name is
        // cleared.
        if (_binaryName != null)
            DeleteBinary();

        if (filePath == null)
        {
            _binaryName = null;
            return;
        }

        var extension = Path.GetExtension(filePath);
        // The name is the current time as yyMMddHHmmss followed by six fractional-second digits,
        // plus the source extension, so a .png source keeps .png.
        _binaryName = $"{CoreTime.Now:yyMMddHHmmssffffff}{extension}";
        var dest = BinaryPath;
        AppConfig.FileSystem.FileCopy(filePath, dest);
        if (DeleteSourceFile)
            AppConfig.FileSystem.FileDelete(filePath);
        

        if (CopyToGallery)
            D.CopyToGallery(Parent.Context, BinaryPath);
    }

    public override void Dispose()
    {
        // Nulled after disposal so that later RefreshWidget calls skip scheduling through the
        // null-conditional.
        _dynamicQrScheduler?.Dispose();
        _dynamicQrScheduler = null;
        
        base.Dispose();
    }
}
