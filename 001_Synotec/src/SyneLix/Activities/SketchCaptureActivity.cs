/*
 * Defines the sketch capture screen as a ShelledActivityBase activity typed on SketchPR; its
 * creation runs the base setup, then detaches the window root's visible-size layout handler.
 */
using Android.App;
using Android.Content.PM;
using Android.OS;
using System;
using SyneLix;
using Android.Views;
using Android.Widget;
using Android.Graphics;
using System.IO;
using Android.Webkit;
using Synotec.Mobile.Presenters;
using Synotec.Mobile;
using Synotec.Mobile.Models;
using Java.Lang;
using Rect = System.Drawing.Rectangle;
using Path = System.IO.Path;
using Object = System.Object;
using Process = Android.OS.Process;
using SyneLix.Abstraction;
using SkiaSharp.Views.Android;
using Math = System.Math;
using Canvas = Android.Graphics.Canvas;
using Synotec.Common.Utils;
using Android.Runtime;

namespace SyneLix.Activities
{
    /// <summary>
    /// With these flags, rotation and screen-size changes do not recreate the activity, so OnCreate
    /// does not run again on rotation.
    /// </summary>
    [Activity(Theme = "@style/Theme.Synotec", ConfigurationChanges = ConfigChanges.Orientation | ConfigChanges.ScreenSize)]//the next conplex element is zoomable so our custom window needs this
    public class SketchCaptureActivity : ShelledActivityBase<SketchPR>
    {
        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            
            // When the app restarted after low memory or IoC is unset, it returns before the
            // handler is removed.
            if (IsLowMemoryAppRestart || AppConfig.IoC == null) return;
            
            // Removes CheckIfVisibleScreenSizeChanged from GlobalLayout so layout passes no longer
            // call it here.
            WindowRoot.ViewTreeObserver.GlobalLayout -= CheckIfVisibleScreenSizeChanged;
        }
    }
}
