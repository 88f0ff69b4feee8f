/*
 * Wraps a native camera capture view that shows a live preview and an optional overlay image, and
 * reports captured image paths and device orientation changes. Camera commands are queued by name
 * and later dispatched by InvokeNative to the view's CapturePreview, which also raises the
 * ImageCaptured and OrientationChanged events that Attach connects straight to the matching
 * callbacks. OnImageCaptured is a separate entry that records the path, stores it in FilePath and
 * schedules the callback. OnDetachNative removes those subscriptions and disposes the native view
 * on the UI thread.
 */
using SyneLix.UI;
using SyneLix.Utils;
using System;
using Android.Graphics;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Synotec.Mobile.Utils;

namespace Synotec.Mobile.UI
{
    public class VImageCapture : VVisualElement
    {
        public string FilePath { get; set; }
        public string OverlayFilePath { get; set; }
        /// <summary>
        /// Passed to the preview by SetImageCaptureQuality; it stays 0 unless set.
        /// </summary>
        public int ResizeTo { get; set; }
        public Action<string> ImageCaptured { get; set; }
        public Action<DeviceOrientation> OrientationChanged { get; set; }
        public VImageCapture() { }
        public VImageCapture Set(
            bool? visible = null,
            Func<VVisualElement, bool> visibleFn = null,
            bool? excluded = null,
            Action<string> imageCaptured = null,
            string overlayFilePath = null,
            int? resizeTo = null,
            Action<DeviceOrientation> orientationChanged = null
        )
        {
            // Each argument left null keeps its current value.
            Visibility = visible != null ? visible.Value.ToVisibility() : _Visibility;
            VisibleFn = visibleFn ?? VisibleFn;
            Excluded = excluded ?? Excluded;
            OverlayFilePath = overlayFilePath ?? OverlayFilePath;
            ImageCaptured = imageCaptured ?? ImageCaptured;
            ResizeTo = resizeTo ?? ResizeTo;
            OrientationChanged = orientationChanged ?? OrientationChanged;
            return this;
        }

        public virtual void OnImageCaptured(string result)
        {
            // The scheduled callback reads FilePath when it runs, not the value passed in here.
            RecordUIEvent(result);
            FilePath = result;
            if (ImageCaptured != null)
            {
                ScheduleInput(() =>
                    ImageCaptured?.Invoke(FilePath));
            }
        }

        public virtual void Done()
        {
            QueueNativeCall(nameof(Done));
        }

        public virtual void StartCamera()
        {
            QueueNativeCall(nameof(StartCamera));
        }

        public virtual void StopCamera()
        {
            QueueNativeCall(nameof(StopCamera));
        }

        public virtual void RemoveImageFromCache(string path)
        {
            QueueNativeCall(nameof(RemoveImageFromCache));
        }

        public virtual void CaptureImage()
        {
            QueueNativeCall(nameof(CaptureImage));
        }

        public virtual void SetImageCaptureQuality()
        {
            QueueNativeCall(nameof(SetImageCaptureQuality));
        }

        public override View ToNative()
        {
            var imageCaptureView = new ImageCaptureView(GetContext());
            Attach(imageCaptureView);

            return imageCaptureView;
        }
        public override void Attach(View element, bool isReuse = false)
        {
            base.Attach(element, isReuse);
            UpdateUI(false);

            // Only an ImageCaptureView gets its events wired.
            if (!(NativeView is ImageCaptureView nativeView)) return;
            // The callback delegates themselves are subscribed, so native captures bypass
            // OnImageCaptured and do not update FilePath; only delegates set before attach are
            // wired.
            nativeView.CapturePreview.ImageCaptured += ImageCaptured;
            nativeView.CapturePreview.OrientationChanged += OrientationChanged;
        }
        public void HandleCapture()
        {
            // Captures directly on the preview instead of through the queued CaptureImage call;
            // without a native view nothing happens.
            if (!(NativeView is ImageCaptureView nativeView)) return;
            nativeView.CapturePreview.CaptureImage();
        }

        public override bool SetNativeProperty([System.Runtime.CompilerServices.CallerMemberName] string propertyName = "")
        {
            if (base.SetNativeProperty(propertyName))
                return true;
            if(!(NativeView is ImageCaptureView nativeView)) 
                return false;

            if (propertyName == nameof(OverlayFilePath))
            {
                // Left unhandled when the view has no overlay image element.
                if (nativeView.OverlayImage == null)
                    return false;

                // The overlay is loaded and scaled against the screen height before being shown.
                var bitmap = OverlayFilePath.LoadAndResizeBitmap(AppConfig.DeviceInfo.ScreenHeight, true, false, true);
                nativeView.OverlayImage.SetImageBitmap(bitmap);
                return true;
            }

            return false;
        }

        public override bool InvokeNative(object[] parameters, string methodName)
        {
            if (base.InvokeNative(parameters, methodName))
                return true;

            if (!(NativeView is ImageCaptureView nativeView))
                return false;

            // Each handled name maps to one CapturePreview method; StartCamera and StopCamera
            // start and stop its preview.
            switch (methodName)
            {
                case nameof(CaptureImage):
                    nativeView.CapturePreview.CaptureImage();
                    break;
                case nameof(StartCamera):
                    nativeView.CapturePreview.StartPreview();
                    break;
                case nameof(StopCamera):
                    nativeView.CapturePreview.StopPreview();
                    break;
                case nameof(Done):
                    nativeView.CapturePreview.Done();
                    break;
                case nameof(SetImageCaptureQuality):
                    // Uses ResizeTo as it stands when the queued call is carried out.
                    nativeView.CapturePreview.SetImageCaptureQuality(ResizeTo);
                    break;
                default: return false;
            }
            return true;
        }

        public override void OnDetachNative()
        {
            var nativeView = NativeView;

            if (nativeView is ImageCaptureView icv)
            {
                icv.CapturePreview.ImageCaptured -= ImageCaptured;
                icv.CapturePreview.OrientationChanged -= OrientationChanged;

                // Disposal is queued to the UI thread; without a root layout or context it is
                // skipped.
                RootLayout?.Context?.QueueOnUiThread(() =>
                {
                    icv.Dispose();
                    icv = null;
                });
            }

            base.OnDetachNative();

        }
    }
}
