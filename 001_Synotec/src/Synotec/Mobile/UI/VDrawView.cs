/*
 * Hosts a native image view that shows a background picture and can save a cropped part of it to a
 * file. SaveCropImage runs the save on the UI thread through InvokeNative, and the view reports
 * the outcome through its CropSaveCompleted event, which Attach routes to the CropSaveCompleted
 * callback as a MethodResult. ResetCropArea is queued as a named native call, and
 * SetNativeProperty pushes the background color and image path to the view.
 */
using System;
using Android.Graphics;
using Android.Views;
using Synotec.Common;
using Synotec.Common.Utils;
using SyneLix.UI;
using SyneLix.Utils;

namespace Synotec.Mobile.UI
{
    public class VDrawView : VControl
    {
        public VDrawView() { }
        public VDrawView(string name) : this() { Name = name; }

        public string DrawBgPath
        {
            // A DrawBgPathFn, when set, overrides the stored path on every read.
            get { return DrawBgPathFn != null ? DrawBgPathFn(this) : _DrawBgPath; }
            set { AssignAndSet(ref _DrawBgPath, value); }
        }
        public Func<VDrawView, string> DrawBgPathFn { get; set; }
        private string _DrawBgPath;
        
        public override Android.Views.View ToNative()
        {
            var drawView = new SKDrawView(GetContext());
            Attach(drawView);
            return drawView;
        }

        public override void Attach(Android.Views.View element, bool isReuse = false)
        {
            base.Attach(element, isReuse);
            UpdateUI(false);
            // The element must be an SKDrawView; the completion handler is hooked on each attach
            // and removed in OnDetachNative.
            var drawView = element as SKDrawView;
            drawView.CropSaveCompleted += HandleCropSaveCompleted;
        }

        private void HandleCropSaveCompleted(object sender, MethodResult saveResult)
        {
            OnCropSaveCompleted(saveResult);
        }

        public void SaveCropImage(string toPath)
        {
            // Without a root layout or context the save never starts, so no completion is
            // reported.
            RootLayout?.Context?.QueueOnUiThread(() =>
            {
                InvokeNative(new object[] {toPath}, nameof(SaveCropImage));
            });
        }

        public void ResetCropArea()
        {
            // Carried out by the ResetCropArea case of InvokeNative.
            QueueNativeCall(nameof(ResetCropArea));
        }

        public override bool InvokeNative(object[] parameters, string methodName)
        {
            // Base handlers take priority; false means the name was not handled here or no
            // SKDrawView is attached.
            if (base.InvokeNative(parameters, methodName))
                return true;
            var draw = NativeView as SKDrawView;
            if (draw == null) return false;
            switch (methodName)
            {
                case nameof(SaveCropImage):
                    draw.SaveCropImage(parameters[0] as string);
                    break;
                case nameof(ResetCropArea):
                    draw.ResetCropArea();
                    break;
                default: return false;
            }
            return true;
        }

        public override bool SetNativeProperty([System.Runtime.CompilerServices.CallerMemberName] string propertyName = "")
        {
            if (base.SetNativeProperty(propertyName))
                return true;
            var draw = NativeView as SKDrawView;
            if (draw == null)
                return false;
            switch (propertyName)
            {
                case nameof(BgColor):
                    draw.SetBackgroundColor(BgColor.ToColor());
                    break;
                case nameof(DrawBgPath):
                    // An empty path leaves the current image in place.
                    if (DrawBgPath.HasValue())
                    {
                        draw.SetImage(DrawBgPath);
                    }
                    break;
                default: return false;
            }
            return true;
        }

        public override void OnDetachNative()
        {
            if (NativeView is SKDrawView draw)
            {
                draw.CropSaveCompleted -= HandleCropSaveCompleted;
            }
            base.OnDetachNative();
        }
        public Action<VDrawView, MethodResult> CropSaveCompleted { get; set; }
        public virtual void OnCropSaveCompleted(MethodResult saveResult)
        {
            // Invoked directly on the thread that raised the native event, without ScheduleInput.
            CropSaveCompleted?.Invoke(this, saveResult);
        }

        //Set
        public VDrawView Set(string bgColor = null,
            bool? excluded = null,
            string drawBgPath = null,
            Func<VControl, bool> enabledFn = null,
            bool? visible = null,
            Func<VVisualElement, bool> visibleFn = null,
            Func<VDrawView, string> drawBgPathFn = null,
            bool? enabled = null,
            string borderColor = null,
            int? borderWidth = null,
            Action<VDrawView, MethodResult> cropSaveCompleted = null)
        {
            // Each argument left null keeps its current value; when drawBgPath is null and
            // DrawBgPathFn is set, its current result becomes the stored path.
            BgColor = bgColor ?? this._BgColor;
            Enabled = enabled ?? Enabled;
            EnabledFn = enabledFn ?? EnabledFn;
            Visibility = visible != null ? visible.Value.ToVisibility() : _Visibility;
            VisibleFn = visibleFn ?? VisibleFn;
            Excluded = excluded ?? Excluded;
            DrawBgPath = drawBgPath ?? DrawBgPath;
            DrawBgPathFn = drawBgPathFn ?? DrawBgPathFn;
            EnabledFn = enabledFn ?? EnabledFn;
            BorderColor = borderColor ?? BorderColor;
            BorderWidth = borderWidth ?? BorderWidth;
            CropSaveCompleted = cropSaveCompleted ?? CropSaveCompleted;
            return this;
        }
    }
}
