/*
 * Shows the device's camera 0 in a SurfaceView and decodes barcodes from its preview frames with
 * ZXing's MultiFormatReader. The surface callbacks and StartScanning meet through shared flags.
 * StartScanning asks for camera permission, then either restarts an existing preview or sets
 * _previewOnReady. Whichever comes last, the permission answer or SurfaceChanged, calls
 * StartCamera to open, configure and start the camera. Each frame that arrives while no decode is
 * running is queued on a BackgroundWorker and tried both as captured and rotated; a hit is raised
 * as ScanOccurred on the UI thread. Decode or setup failures shut the camera down and raise
 * ErrorOccurred.
 */
using Android.Content;
using Android.Views;
using System;
using System.Linq;
using Android.Hardware;
using Android.Runtime;
using Synotec.Mobile;
using ZXing;
using ZXing.Common;
using Synotec.Mobile.UI;
using Android.App;
using SyneLix.Utils;
using ServiceStack;
using System.Collections.Generic;
using Synotec.Mobile.Utils;
using Camera = Android.Hardware.Camera;
using Result = ZXing.Result;

namespace SyneLix {
	public class BarcodeScanner : SurfaceView, ISurfaceHolderCallback, Camera.IPreviewCallback, Camera.IAutoFocusCallback {
		/// <summary>
		/// Raised on the UI thread with a result whose Text is non-empty.
		/// </summary>
		public event EventHandler<Result> ScanOccurred;
		/// <summary>
		/// Raised on the UI thread after ShutdownCamera has already run.
		/// </summary>
		public event EventHandler<Exception> ErrorOccurred;

		/// <summary>
		/// When null, every eligible frame is decoded; otherwise frames are skipped whenever it
		/// returns false.
		/// </summary>
		public Func<bool> ScannerInScrollViewFn;

		private bool ScannerInScrollView { get { return ScannerInScrollViewFn == null || ScannerInScrollViewFn(); } }

		Activity _activity;
		ISurfaceHolder _surface_holder;
		MultiFormatReader _reader;

		Camera _camera;
		string _cameraBestFocusMode;
		/// <summary>
		/// Used both to configure the camera and to read the raw frame bytes, so its width and
		/// height must match the frames being delivered.
		/// </summary>
		Camera.Size _previewSize;
		IList<Camera.Size> _supportedPreviewSizes;

		bool _permissionAllowed;
		bool _surfaceCreated;
		/// <summary>
		/// Set once permission is granted but the camera was not ready; it tells the surface
		/// callbacks to start the camera themselves.
		/// </summary>
		bool _previewOnReady;
		/// <summary>
		/// True only between a completed StartCamera and the next ShutdownCamera; while true,
		/// StartScanning can restart the preview directly.
		/// </summary>
		bool _canStartPreview;
		bool _isPreviewing;
		bool _supportsMacro;
		/// <summary>
		/// Set on the worker thread before the result is posted and cleared after the ScanOccurred
		/// handlers return, so frames arriving in between are dropped.
		/// </summary>
		bool _isHandlingResult;

		BackgroundWorker _barcodeWorker;

		/// <param name="supportedFormats">Pass in the list of supported BarcodeFormats</param>
		/// <param name="allowedLengths">Array of allowed lengths</param>
		public BarcodeScanner(Activity activity, List<BarcodeFormat> supportedFormats, int[] allowedLengths) : base(activity) {
			this._activity = activity;
			this._barcodeWorker = new BackgroundWorker("BarcodeWorker");
			var hints = new System.Collections.Generic.Dictionary<DecodeHintType, object> {
				{ DecodeHintType.POSSIBLE_FORMATS, supportedFormats}
			};

			// An empty array leaves the hint out; null or a non-empty array is added as the hint
			// value.
			if ((allowedLengths == null || allowedLengths.Length > 0)) {
				hints.Add(DecodeHintType.ALLOWED_LENGTHS, allowedLengths);
			}

			this._reader = new MultiFormatReader {
				Hints = hints
			};

			this._surface_holder = this.Holder;

			//Subscribe to our surface events. All the work gets set up in the events.
			this._surface_holder.AddCallback(this);
			this._surface_holder.SetType(SurfaceType.PushBuffers);
		}

		public BarcodeScanner(IntPtr ptr, JniHandleOwnership owner) : base(ptr, owner) {
		}

		#region Implementation

		public void SurfaceCreated(ISurfaceHolder holder) {
			// With permission already granted, the camera is opened only to learn its preview
			// sizes so that SurfaceChanged can pick one. If scanning has not been requested yet,
			// the camera is released again.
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
			// If the sizes are still unknown, this yields null, and StartCamera later computes the
			// size from its own parameters.
			_previewSize = GetOptimalPreviewSize(_supportedPreviewSizes, w, h);

			if (_previewOnReady) {
				StartCamera();
			}
		}

		public void SurfaceDestroyed(ISurfaceHolder holder) {
			_surfaceCreated = false;
			ShutdownCamera();
		}

		public override bool OnTouchEvent(MotionEvent e) {
			// When macro focus is supported, a tap toggles between macro and the mode StartCamera
			// chose; the event still goes on to the base view.
			if (_camera != null && _supportsMacro && e.Action == MotionEventActions.Down) {
				var cameraParams = _camera.GetParameters();
				if (cameraParams.FocusMode == Camera.Parameters.FocusModeMacro) {
					cameraParams.FocusMode = _cameraBestFocusMode;
				}
				else {
					cameraParams.FocusMode = Camera.Parameters.FocusModeMacro;
				}

				_camera.SetParameters(cameraParams);
			}

			return base.OnTouchEvent(e);
		}

		public void OnAutoFocus(bool success, Camera camera) {

		}

		public void OnPreviewFrame(byte[] bytes, Camera camera) {
			// These checks allow at most one decode at a time; frames arriving while one runs are
			// simply lost.
			if (_isHandlingResult || _barcodeWorker.IsBusy || !ScannerInScrollView) {
				return;
			}

			_barcodeWorker.Queue(() => {
				try {
					// Gray8 reads only the first Width*Height bytes; in the camera's default NV21
					// preview format those bytes are the luminance plane. For example, a 1280x720
					// preview uses its first 921,600 bytes.
					var source = new RGBLuminanceSource(bytes, _previewSize.Width, _previewSize.Height, RGBLuminanceSource.BitmapFormat.Gray8);
					var bitmap = new BinaryBitmap(new HybridBinarizer(source));
					Result result = null;

					try {
						result = _reader.decodeWithState(bitmap);
					}
					catch (ReaderException) {
						// Not necessary to handle... simply means we didn't find results
					}

					if (result == null || result.Text.IsNullOrEmpty()) {
						try {
							//Rotate the image by 90 degrees
							bitmap = bitmap.rotateCounterClockwise(); // rotating by 90 degrees
							result = _reader.decodeWithState(bitmap);
						}
						catch (ReaderException) {
							//Again, not necessary to handle but need to do this so we don't try to process the result if we didn' find one.
						}
					}

					if (result == null || result.Text.IsNullOrEmpty()) {
						return;
					}

					// This flag must be set before posting, because the worker may pick up the
					// next frame before the UI thread runs the handlers.
					_isHandlingResult = true;
					_activity.RunOnUiThread(() => {
						ScanOccurred?.Invoke(this, result);
						_isHandlingResult = false;
					});
				}
				catch (Exception e) {
					// Any other failure stops scanning for good: the camera is released and must
					// be started again through StartScanning.
					AppConfig.Logger.Error("BarcodeScanner.OnPreviewFrame", e);
					_activity.RunOnUiThread(() => {
						ShutdownCamera();
						ErrorOccurred?.Invoke(this, e);
					});
				}
			}, false);
		}

		protected void StartCamera() {
			try {
				// If there is neither a camera nor permission, GetParameters throws, and the catch
				// below reports it through ErrorOccurred.
				if (_camera == null && _permissionAllowed) {
					_camera = Camera.Open(0);
				}

				var parameters = _camera.GetParameters();
				_supportedPreviewSizes = parameters.SupportedPreviewSizes;
				_supportsMacro = parameters.SupportedFocusModes.Contains(Camera.Parameters.FocusModeMacro);
				// Prefers continuous-picture focus, then macro, then keeps the device default. The
				// chosen mode is saved so the touch toggle can return to it.
				if (parameters.SupportedFocusModes.Contains(Camera.Parameters.FocusModeContinuousPicture)) {
					parameters.FocusMode = Camera.Parameters.FocusModeContinuousPicture;
				}
				else if (_supportsMacro) {
					parameters.FocusMode = Camera.Parameters.FocusModeMacro;
				}

				_cameraBestFocusMode = parameters.FocusMode;
				_camera.SetPreviewDisplay(_surface_holder);
				_camera.SetPreviewCallback(this);

				// A size already chosen by SurfaceChanged is kept; the view's own Width and Height
				// are used only when none exists.
				if (_previewSize == null) {
					_previewSize = GetOptimalPreviewSize(_supportedPreviewSizes, Width, Height);
				}

				parameters.SetPreviewSize(_previewSize.Width, _previewSize.Height);
				_camera.SetParameters(parameters);

				var rotation = _activity.WindowManager.DefaultDisplay.Rotation;

				var degrees = 0;

				switch (rotation) {
					case SurfaceOrientation.Rotation0:
						degrees = 0;
						break;
					case SurfaceOrientation.Rotation90:
						degrees = 90;
						break;
					case SurfaceOrientation.Rotation180:
						degrees = 180;
						break;
					case SurfaceOrientation.Rotation270:
						degrees = 270;
						break;
				}

				var info = new Camera.CameraInfo();
				Camera.GetCameraInfo(0, info);

				int result;
				// Applies the standard display-orientation formula. A back camera mounted at 90
				// gives 90 at Rotation0 and 0 at Rotation90. A front camera at 270 with Rotation0
				// gives 270, which is then mirrored to 90.
				if (info.Facing == CameraFacing.Front) {
					result = (info.Orientation + degrees) % 360;
					result = (360 - result) % 360; // compensate the mirror
				}
				else {
					// back-facing
					result = (info.Orientation - degrees + 360) % 360;
				}

				_camera.SetDisplayOrientation(result);

				_canStartPreview = true;
				// The camera is configured in every case, but the preview starts only if scanning
				// has been requested.
				if (_previewOnReady || _isPreviewing) {
					_isPreviewing = true;
					_camera.StartPreview();
				}

				// Without continuous focus, a single autofocus pass runs at start; OnAutoFocus
				// ignores its result.
				if (parameters.FocusMode != Camera.Parameters.FocusModeContinuousPicture) {
					_camera.AutoFocus(this);
				}
			}
			catch (Exception exc) {
				AppConfig.Logger.Error("BarcodeScanner.StartCamera", exc);
				this.ShutdownCamera();

				_activity.RunOnUiThread(() => {
					ErrorOccurred?.Invoke(this, exc);
				});
			}
		}

		public void StartScanning() {
			if (_isPreviewing)
				return;

			// The flag is set before the asynchronous permission request, so repeated calls while
			// it is pending return early; a denial resets it.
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
					AppConfig.Logger.Error("BarcodeScanner.StartScanning: Failed", ex);
				}
			});
		}

		/// <summary>
		/// Only the preview stops. The camera stays open and _canStartPreview stays true, so
		/// StartScanning can resume without reconfiguring.
		/// </summary>
		public void StopScanning() {
			if (!_isPreviewing)
				return;

			_isPreviewing = false;

			_camera?.StopPreview();
		}

		public void ShutdownCamera() {
			StopScanning();
			_canStartPreview = false;

			// The preview callback is detached before Release so no frame reaches a released
			// camera. _previewOnReady stays set, so after the surface is recreated, SurfaceChanged
			// reopens the camera and restarts the preview.
			if (_camera != null) {
				_camera.SetPreviewCallback(null);
				_camera.Release();
				_camera = null;
			}
		}

		protected override void Dispose(bool disposing) {
			// The camera is released only on an explicit dispose; the references and the worker
			// are dropped in both cases.
			if (disposing) {
				ShutdownCamera();
			}

			this._activity = null;
			this._surface_holder = null;
			this._reader = null;
			this._supportedPreviewSizes = null;
			_barcodeWorker?.Dispose();
			_barcodeWorker = null;

			base.Dispose(disposing);
		}

		/// <summary>
		/// One device model gets a fixed 1440x1080 size, even when sizes is null. Otherwise this
		/// picks the size with the height closest to h among those whose width/height ratio is
		/// within 0.10 of w/h, and falls back to the closest height overall. On a tie, the first
		/// size wins. With sizes 1920x1080, 1280x720 and 640x480 and a 1920x1080 surface, it picks
		/// 1920x1080. For a 1080x1920 surface the ratio is 0.5625, so nothing matches, and the
		/// fallback still picks 1920x1080 because a height of 1080 is nearest to 1920.
		/// </summary>
		Camera.Size GetOptimalPreviewSize(IList<Camera.Size> sizes, int w, int h) {
			//Lets look for sizes instead. getting supported format sizes is really buggy on some devices, and the camera sizes are already rotated 90 degrees.
			if (Android.OS.Build.Model?.ToUpper() == "SM-T577U") {
				return new Camera.Size(_camera, 1440, 1080);
			}

			var aspectTolerance = 0.10;
			var targetRatio = (double)w / h;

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
		#endregion
	}
}
