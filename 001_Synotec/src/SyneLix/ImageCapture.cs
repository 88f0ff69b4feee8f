/*
 * Shows a portrait preview from camera 0 in a SurfaceView and takes a still photo on request,
 * saving it as a JPEG at AppConfig.TempImageCapturePath. Setup follows the same permission and
 * surface handshake as BarcodeScanner: whichever of the permission answer or SurfaceChanged comes
 * last opens and configures the camera through StartCamera. CaptureImage leads to OnPictureTaken,
 * which rotates the picture, compresses it at a quality derived from SetImageCaptureQuality, tags
 * its EXIF orientation from the tilt reported by the nested listener, and raises ImageCaptured on
 * the UI thread. The constructor locks the activity to portrait, and Done removes that lock.
 */
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Media;
using Android.Views;
using System;
using System.Collections.Generic;
using System.IO;
using Synotec.Mobile;
using SyneLix.Utils;
using Synotec.Mobile.Utils;
using Android.Content.PM;
using Android.Hardware;
using Android.Runtime;
using Camera = Android.Hardware.Camera;

namespace SyneLix {
    public class ImageCapture : SurfaceView, ISurfaceHolderCallback, Camera.IPreviewCallback, Camera.IAutoFocusCallback, Camera.IPictureCallback {
        /// <summary>
        /// Raised on the UI thread with the saved file path, and only after a successful save.
        /// </summary>
        public event Action<string> ImageCaptured;
        /// <summary>
        /// Raised from the orientation listener, and only when the coarse orientation actually
        /// changes.
        /// </summary>
        public event Action<DeviceOrientation> OrientationChanged;

        private FendavexOrientationEventListener _orientationEventListener;
        private Activity _activity;
        private ISurfaceHolder _surface_holder;
        private Camera.IPictureCallback _pictureCallback;
        private Camera _camera;
        private Camera.Size _previewSize;
        private IList<Camera.Size> _supportedPreviewSizes;
        private string _cameraBestFocusMode;
        private bool _previewOnReady;
        private bool _canStartPreview;
        private bool _isPreviewing;
        private bool _supportsPortrait;
        private bool _surfaceCreated;
        private bool _permissionAllowed;
        /// <summary>
        /// Screen size values converted with Dps(); they are used as the preview size target
        /// instead of the surface's own w and h.
        /// </summary>
        private int _screenWidth;
        private int _screenHeight;
        /// <summary>
        /// Target width set through SetImageCaptureQuality; it stays 0 until that call is made.
        /// </summary>
        private int _captureQuality;
        private DeviceOrientation _currentOrientation;

        public ImageCapture(Activity activity) : base(activity) {
            this._activity = activity;
            this._surface_holder = this.Holder;

            //Subscribe to our surface events. All the work gets set up in the events.
            this._surface_holder.AddCallback(this);
            _screenWidth = AppConfig.DeviceInfo.ScreenWidth.Dps();
            _screenHeight = AppConfig.DeviceInfo.ScreenHeight.Dps();
            activity.RequestedOrientation = ScreenOrientation.Portrait; //To ensure the camera is rendered correctly in portrait mode and to simplify exif interactions

            this._surface_holder.SetType(SurfaceType.PushBuffers);

            // The listener is created disabled and only starts reporting when StartPreview enables
            // it.
            this._orientationEventListener = new FendavexOrientationEventListener(this._activity, UpdateOrientation);
        }

        public ImageCapture(IntPtr ptr, JniHandleOwnership owner) : base(ptr, owner) {
        }

        private void UpdateOrientation(DeviceOrientation orientation) {
            if (_currentOrientation != orientation) {
                _currentOrientation = orientation;
                OrientationChanged?.Invoke(_currentOrientation);
            }
        }

        /// <summary>
        /// A null data array leaves everything untouched: no event is raised and the preview is not
        /// restarted.
        /// </summary>
        void Camera.IPictureCallback.OnPictureTaken(byte[] data, Camera camera) {
            if (data != null) {
                var saved = false;
                try {
                    try {
                        var bitmap = BitmapFactory.DecodeByteArray(data, 0, data.Length);
                        var matrix = new Matrix();
                        // The still image keeps the sensor's landscape orientation, which
                        // SetDisplayOrientation does not change, so a fixed 90-degree turn makes
                        // it portrait no matter how the device is tilted.
                        matrix.PostRotate(90);
                        var rotatedBitmap = Bitmap.CreateBitmap(bitmap, 0, 0, bitmap.Width, bitmap.Height, matrix, false);

                        // Quality scales the target width against the decoded width before
                        // rotation. A target of 1080 on a 4032-wide image gives 26, plus 20, for
                        // 46. A target of 0 gives 20, and a target of 5000 on 4000 gives 145,
                        // which is capped at 100.
                        var quality = (int)(((double)_captureQuality / (double)bitmap.Width) * 100) + 20; //Adding 20% just to favor on the side of better quality while reducing the file size.
                        quality = quality > 100 ? 100 : quality;

                        // FileMode.Create overwrites the previous capture at the same path.
                        var stream = new FileStream(AppConfig.TempImageCapturePath, FileMode.Create);
                        rotatedBitmap.Compress(Bitmap.CompressFormat.Jpeg, quality, stream);
                        stream.Close();

						//Write the EXIF data
						var exif = new ExifInterface(AppConfig.TempImageCapturePath);
						// Pixels are always rotated the same way; this tag records how the device
						// was held. Rotation0 writes no orientation tag.
						switch (_currentOrientation) {
							case DeviceOrientation.Rotation90:
								exif.SetAttribute(ExifInterface.TagOrientation, ((int)ExifInterface.OrientationRotate90).ToString());
								break;
							case DeviceOrientation.Rotation180:
								exif.SetAttribute(ExifInterface.TagOrientation, ((int)ExifInterface.OrientationRotate180).ToString());
								break;
							case DeviceOrientation.Rotation270:
								exif.SetAttribute(ExifInterface.TagOrientation, ((int)ExifInterface.OrientationRotate270).ToString());
								break;
						}

						exif.SaveAttributes();
						saved = true;
					}
					catch (Exception ex) {
						AppConfig.Logger.Error("ImageCapture.OnPictureTaken", ex);
					}
                }
                catch (Java.IO.FileNotFoundException e) {
                    Console.Out.WriteLine(e.Message);
                }
                catch (Java.IO.IOException e) {
                    Console.Out.WriteLine(e.Message);
                }

                // Raised only when the image was decoded and saved; otherwise the preview starts
                // again for another try. Orientation tracking stops until the next StartPreview.
                _isPreviewing = false;
                _orientationEventListener?.Disable();
                if (saved) {
                    _activity.RunOnUiThread(() => { ImageCaptured?.Invoke(AppConfig.TempImageCapturePath); });
                }
                else {
                    // Because _isPreviewing was just cleared, StartPreview does not return early
                    // here and restarts the preview for another try.
                    StartPreview();
                }
            }
        }

        void Camera.IPreviewCallback.OnPreviewFrame(byte[] b, Camera c) {
        }

        public void CaptureImage() {
            // This is passed as both the raw and the JPEG callback. Without a raw buffer added to
            // the camera, the raw call arrives with null data and is skipped, so only the JPEG
            // call saves a file. The camera must already be open.
            _camera.TakePicture(null, this, this);
        }

        public void SetImageCaptureQuality(int resizeTo) {
            // This value is the target width used in OnPictureTaken's quality formula.
            _captureQuality = resizeTo;
        }

        public void SurfaceCreated(ISurfaceHolder holder) {
            // Unlike BarcodeScanner, creating the surface starts the preview and permission
            // request on its own.
            StartPreview();

            if (_permissionAllowed && _supportedPreviewSizes == null) {
                _camera = Camera.Open(0);
                _supportedPreviewSizes = _camera.GetParameters().SupportedPreviewSizes;

                if (!_previewOnReady) {
                    ShutdownCamera();
                }
            }
            _surfaceCreated = true;
        }

        public void SurfaceChanged(ISurfaceHolder holder, Android.Graphics.Format format, int w, int h) {
            // The surface's w and h are ignored in favour of the stored screen size.
            _previewSize = GetOptimalPreviewSize(_supportedPreviewSizes, _screenWidth, _screenHeight);

            if (_previewOnReady) {
                StartCamera();
            }
        }

        public void SurfaceDestroyed(ISurfaceHolder holder) {
            _surfaceCreated = false;
            ShutdownCamera();
        }

        public void OnAutoFocus(bool success, Camera camera) {

        }

        public void Done() {
            // Removes the portrait lock set in the constructor; call it when capture is finished.
            _activity.RequestedOrientation = ScreenOrientation.Unspecified;
        }

        protected void StartCamera() {
            try {
                if (_camera == null && _permissionAllowed) {
                    _camera = Camera.Open(0);
                }

                var parameters = _camera.GetParameters();
                _supportedPreviewSizes = parameters.SupportedPreviewSizes;
                _supportsPortrait = parameters.SupportedFocusModes.Contains("portrait");
                // Prefers continuous-picture focus, then a "portrait" mode if the device lists
                // one, then keeps the device default.
                if (parameters.SupportedFocusModes.Contains(Camera.Parameters.FocusModeContinuousPicture)) {
                    parameters.FocusMode = Camera.Parameters.FocusModeContinuousPicture;
                }
                else if (_supportsPortrait) {
                    parameters.FocusMode = "portrait";
                }
                _cameraBestFocusMode = parameters.FocusMode;

                _camera.SetPreviewDisplay(_surface_holder);
                _camera.SetPreviewCallback(this);

                if (_previewSize == null) {
                    _previewSize = GetOptimalPreviewSize(_supportedPreviewSizes, _screenWidth, _screenHeight);
                }

                parameters.SetPreviewSize(_previewSize.Width, _previewSize.Height);
                _camera.SetParameters(parameters);

                var info = new Camera.CameraInfo();
                Camera.GetCameraInfo(0, info);
                int result;
                // The display rotation is left out because the activity is locked to portrait. A
                // back camera at 90 gives 90, and a front camera at 270 gives 270, which is
                // mirrored to 90.
                if (info.Facing == CameraFacing.Front) {
                    result = (info.Orientation) % 360;
                    result = (360 - result) % 360;  // compensate the mirror
                }
                else {
                    // back-facing
                    result = (info.Orientation + 360) % 360;
                }
                _camera.SetDisplayOrientation(result);

                _canStartPreview = true;
                if (_previewOnReady || _isPreviewing) {
                    _isPreviewing = true;
                    _camera.StartPreview();
                }

                if (parameters.FocusMode != Camera.Parameters.FocusModeContinuousPicture) {
                    _camera.AutoFocus(this);
                }
            }
            catch (Exception exc) {
                // Unlike BarcodeScanner, setup failures are only logged; no event is raised.
                AppConfig.Logger.Error("ImageCapture.StartCamera", exc);
                this.ShutdownCamera();
            }
        }

        public void StartPreview() {
            if (_isPreviewing)
                return;

            // The listener is enabled and the flag set before the asynchronous permission request,
            // so a second call while it is pending returns at once.
            this._orientationEventListener?.Enable();

            _isPreviewing = true;

            var permissions = new List<string> { Android.Manifest.Permission.Camera };

            _activity.EnsurePermissionsAsync(permissions, result => {
                try {
                    if (!result) {
                        _isPreviewing = false;
                        return;
                    }

                    _permissionAllowed = result;
                    // Once permission is granted, a configured camera only needs its preview
                    // restarted. Otherwise the camera starts now if the surface exists, or later
                    // from SurfaceChanged.
                    if (_camera != null && _canStartPreview) {
                        _camera.StartPreview();
                    }
                    else {
                        _previewOnReady = true;

                        if (_surfaceCreated) {
                            StartCamera();
                        }
                    }
                }
                catch (Exception ex) {
                    AppConfig.Logger.Error("ImageCapture.StartPreview: Failed", ex);
                }
            });
        }

        /// <summary>
        /// The flag is cleared and the listener disabled even when no preview was running, so this
        /// call is also safe to make after OnPictureTaken has already cleared the flag.
        /// </summary>
        public void StopPreview() {
            if (_isPreviewing)
                _camera?.StopPreview();

            _isPreviewing = false;

            this._orientationEventListener?.Disable();
        }

        public void ShutdownCamera() {
            StopPreview();
            _canStartPreview = false;

            if (_camera != null) {
                _camera.SetPreviewCallback(null);
                // The preview display is detached as well as the callback before the camera is
                // released.
                _camera.SetPreviewDisplay(null);
                _camera.Release();
                _camera = null;
            }

            this._orientationEventListener?.Disable();
        }

        protected override void Dispose(bool disposing) {
            // The camera is released only on an explicit dispose; references are cleared in both
            // cases.
            if (disposing) {
                ShutdownCamera();
            }

            this._activity = null;
            this._surface_holder = null;
            this._supportedPreviewSizes = null;
            this._orientationEventListener = null;

            base.Dispose(disposing);
        }

        /// <summary>
        /// The target ratio is fixed at 4:3, and w is not used. With sizes 1280x960, 1920x1080 and
        /// 640x480 and an h of 800, only the two 4:3 sizes qualify, and 1280x960 wins with a height
        /// difference of 160.
        /// </summary>
        Camera.Size GetOptimalPreviewSize(IList<Camera.Size> sizes, int w, int h) {
            if (Android.OS.Build.Model?.ToUpper() == "SM-T577U") {
                return new Camera.Size(_camera, 1440, 1080);
            }
            var aspectTolerance = 0.10;
            var targetRatio = (double)(4f / 3);

            if (sizes == null)
                return null;

            Camera.Size optimalSize = null;
            var minDiff = double.MaxValue;
            var targetHeight = h;

            foreach (var size in sizes) {
                var ratio = (double)size.Width / size.Height;

                if (Math.Abs(ratio - targetRatio) > aspectTolerance)
                    continue;

                if (Math.Abs(size.Height - targetHeight) < minDiff) {
                    optimalSize = size;
                    minDiff = Math.Abs(size.Height - targetHeight);
                }
            }

            if (optimalSize == null) {
                minDiff = double.MaxValue;
                foreach (var size in sizes) {
                    if (Math.Abs(size.Height - targetHeight) < minDiff) {
                        optimalSize = size;
                        minDiff = Math.Abs(size.Height - targetHeight);
                    }
                }
            }

            return optimalSize;
        }

        public Camera.Size GetCameraPreviewSize() {
            // StartPreview's permission request is asynchronous, so on a first call the camera is
            // usually not open yet and null is returned. A camera opened here is not configured,
            // and _canStartPreview stays false.
            StartPreview();
            if (_camera == null && _permissionAllowed) {
                _camera = Camera.Open(0);
            }

            if (_camera == null) {
                return null;
            }

            var parameters = _camera.GetParameters();

            return GetOptimalPreviewSize(parameters.SupportedPreviewSizes, _screenWidth, _screenHeight);
        }

        /// <summary>
        /// Maps the listener's degrees to four orientations with 30-degree gaps between them;
        /// readings such as 45 or 135 report nothing, so the last orientation stays. The value -1,
        /// reported when the device lies flat, passes the test for below 30 and counts as
        /// Rotation0.
        /// </summary>
        class FendavexOrientationEventListener : OrientationEventListener {
            private event Action<DeviceOrientation> _orientationChanged;

            public FendavexOrientationEventListener(Context context, Action<DeviceOrientation> orientation) : base(context) {
                _orientationChanged = orientation;
            }

            public override void OnOrientationChanged(int orientation) {
                if (orientation >= 330 || orientation < 30) {
                    _orientationChanged?.Invoke(DeviceOrientation.Rotation0);
                }
                else if (orientation >= 60 && orientation < 120) {
                    _orientationChanged?.Invoke(DeviceOrientation.Rotation90);
                }
                else if (orientation >= 150 && orientation < 210) {
                    _orientationChanged?.Invoke(DeviceOrientation.Rotation180);
                }
                else if (orientation >= 240 && orientation < 300) {
                    _orientationChanged?.Invoke(DeviceOrientation.Rotation270);
                }
            }
        }
    }
}
