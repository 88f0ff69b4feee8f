/*
 * Launcher activity that starts the app. It first drops a repeated launcher start, then sets the
 * crash log folder, registers the platform services in AppConfig.IoC and passes any LaunchUrl
 * extra to the navigation service. File system, device, geo, logger, strings, styles and
 * navigation are registered before AppConfig.Initialise runs. Upload and download services are
 * registered after it and after DroidUtils.Initialise. NoHistory keeps this screen off the back
 * stack. Any exception during start-up is written to the crash log and the activity closes.
 */
using System;
using System.Security.Cryptography;
using Android.App;
using Android.Content.PM;
using Android.Hardware;
using Android.Runtime;
using Android.Gms.Common;
using Android.OS;
using Android.Graphics;
using Synotec.Mobile;
using Synotec.Mobile.Utils;
using Synotec.Mobile.Abstraction;
using Synotec.Mobile.UI;
using SyneLix.Abstraction;
using SyneLix.Utils;
using Synotec.Common;

namespace SyneLix.Activities
{
  [Activity(MainLauncher = true, Theme = "@style/Theme.Splash", NoHistory = true, Icon = "@drawable/icon", RoundIcon = "@drawable/icon_circle")]
  public class StartupActivity : Activity
  {
    object[] _launchParams;

    public StartupActivity()
    {
    }

    public StartupActivity(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer)
    {
    }

    protected override void OnCreate(Bundle savedInstanceState)
    {
      base.OnCreate(savedInstanceState);

      // If the app's task already exists and a plain launcher MAIN intent arrives with no
      // LaunchUrl extra, this instance finishes. The running task then carries on instead of the
      // app starting again.
      if (!IsTaskRoot
          && Intent.HasCategory(Android.Content.Intent.CategoryLauncher)
          && Intent.Action != null
          && Intent.Action.Equals(Android.Content.Intent.ActionMain)
          && (Intent.Extras == null || (!Intent.Extras.ContainsKey("LaunchUrl"))))
      {
        Finish();
        return;
      }

      try
      {
        CrashLog.SetLogPath(System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments));
        AesCryptoServiceProvider aes = new AesCryptoServiceProvider();

        AppInit();

        // Navigation.Start always gets an array: empty by default, or one string holding the
        // LaunchUrl extra.
        _launchParams = new object[] { };
        if (Intent.Extras != null && Intent.Extras.ContainsKey("LaunchUrl"))
        {
          _launchParams = new object[] {Intent.Extras.Get("LaunchUrl").ToString() };

        }
        AppConfig.Navigation.Start(_launchParams);
      }
      catch (Exception ex)
      {
        CrashLog.Write(ex);
        QuitApp();
      }
    }

    private void QuitApp()
    {
      OnDestroy();
      Finish();
    }

    public void AppInit()
    {
      AppConfig.IoC.Register<FileSystemBase>(new FileSystem(this));
      AppConfig.IoC.Register<DeviceBase>(new Device(this));
      AppConfig.IoC.Register<GeoBase>(new Geo());
      AppConfig.IoC.Register<LoggerBase>(new Logger());
      Synotec.Common.AppStrings.SetCurrent(new Synotec.Mobile.UI.AppStringsWrapper());
      AppConfig.IoC.Register<StylesBase>(new SyneLix.Abstraction.Styles());
      // Navigation starts with this activity as its current view, because it is the screen on show
      // while start-up runs.
      AppConfig.IoC.Register<NavigationBase>(new Navigation { CurrentView = this });
      AppConfig.Initialise();
      DroidUtils.Initialise(this);
      AppConfig.IoC.Register<UploadServiceBase>(new UploadService());
      AppConfig.IoC.Register<DownloadServiceBase>(new DownloadService());
    }

    /// <summary>
    /// Runs once the activity has a window. It sets a 32-bit RGBA format and hands this activity to
    /// the Device to read display information. The cast expects AppConfig.DeviceInfo to be the
    /// platform Device type.
    /// </summary>
    public override void OnAttachedToWindow()
    {
      base.OnAttachedToWindow();
      Window.SetFormat(Format.Rgba8888);
      (AppConfig.DeviceInfo as Device).SetDisplayInfo(this);
    }
  }
}
