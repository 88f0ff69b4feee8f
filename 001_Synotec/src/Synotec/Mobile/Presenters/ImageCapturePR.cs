/*
 * Runs a camera capture screen whose settings and callbacks arrive as positional parameters.
 * Capture asks the page's capture control for an image, and the control returns the saved path
 * through HandleResult. HandleResult stops the camera and swaps the live capture overlay for a
 * preview. From the preview, Retake deletes the file and restarts the camera, while Done processes
 * the file in place and passes its path to the result callback before exiting. _imagePath links
 * these steps, so Done and Retake depend on HandleResult having set it first.
 */
using System;
using System.IO;
using Synotec.Common;
using Synotec.Common.Utils;
using Synotec.Mobile;
using Synotec.Mobile.Abstraction;
using Synotec.Mobile.Models;
using Synotec.Mobile.Pages;
using Synotec.Mobile.Presenters.Widgets;
using Synotec.Mobile.UI;
using Synotec.Mobile.Utils;

#pragma warning disable CS8618
namespace Synotec.Mobile.Presenters
{
	public class ImageCapturePR : PagePresenterBase<object, ImageCaptureVPage>
	{
		private string _imagePath;
		private string _overlayImagePath;
		private bool _includeGeo;
		/// <summary>
		/// This default is replaced in InitialiseModel, which casts parameters[2] without checking
		/// it.
		/// </summary>
		private int _resizeTo = 800;
		private System.Action<string, GeoPosition, int> _scaleImageAndAddMetaData;
		private Abstraction.ImageWatermarker _watermarker;
		private System.Action<string> _resultHandler;

		public ImageCapturePR()
		{
		}

		/// <summary>
		/// Parameter order: 0 result callback, 1 overlay path, 2 int target size, 3 bool geo flag,
		/// 4 scale-and-metadata action, and optionally 5 watermarker. Indexes 2 and 3 are unboxed
		/// directly, so a missing or wrongly typed entry throws, while the `as` casts give null on
		/// a type mismatch.
		/// </summary>
		protected override void InitialiseModel(object[] parameters)
		{
			_resultHandler = parameters[0] as System.Action<string>;
			_overlayImagePath = parameters[1] as string;
			_resizeTo = (int)parameters[2];
			_includeGeo = (bool)parameters[3];
			_scaleImageAndAddMetaData = parameters[4] as System.Action<string, GeoPosition, int>;

			if (parameters.Length > 5)
				_watermarker = parameters[5] as Synotec.Mobile.Abstraction.ImageWatermarker;
		}

		protected override void InitialisePage()
		{
			base.InitialisePage();
			Page.NavBar.Excluded = true;

			// Captured paths come back through HandleResult, and rotation events are passed to
			// OrientationChange.
			Page.ImageCapture.Set(imageCaptured: HandleResult,
				overlayFilePath: _overlayImagePath, resizeTo: _resizeTo,
				orientationChanged: OrientationChange);
			// The preview container stays hidden until HandleResult receives an image.
			Page.ImageOverlayDisplayContainer.Visible = false;

			Page.CaptureBtn.Tapped = Capture;
			Page.CancelBtn.Tapped = Cancel;
			Page.DoneBtn.Tapped = Done;
			Page.RetakeBtn.Tapped = Retake;
		}

		public override void OnResume()
		{
			base.OnResume();
			Page.UpdateUI(false);
		}

		protected override bool CanShowForceSync => false;

		#region GUI Functions

		protected void Cancel()
		{
			base.NavBackBtnTapped();
		}

		protected void Capture()
		{
			if (Page.ImageCapture == null)
				return;

			Page.ImageCapture.SetImageCaptureQuality();
			Page.ImageCapture.CaptureImage();
		}

		protected void Done()
		{
			// Waiting for a geo capture first means LastPosition is read only after that wait;
			// with geo off, null is passed as the position.
			if (_includeGeo)
				AppConfig.Geo.WaitForCapture();

			Page.ImageCapture.Done();
			// The order matters: scaling and metadata are applied first, then the watermark on the
			// same file, and only then is the callback invoked, so the caller receives the fully
			// processed path.
			_scaleImageAndAddMetaData(_imagePath, _includeGeo ? AppConfig.Geo.LastPosition : null, _resizeTo);
			if (_watermarker != null)
				_watermarker.ApplyToFile(_imagePath, considerPortraitInverted: false);
			_resultHandler?.Invoke(_imagePath);
			SetExit();
		}

		protected void Retake()
		{
			File.Delete(_imagePath);
			Page.ImageCapture.RemoveImageFromCache(_imagePath);

			Page.ImageDisplay.Path = _imagePath = null;
			Page.ImageCapture.StartCamera();
			Page.ImageOverlayDisplayContainer.Visible = false;
			Page.ImageOverlayCaptureContainer.Visible = true;
		}
		#endregion
		#region Special Event Handlers
		public void HandleResult(string path)
		{
			// A null path is reported to the result handler as null, and the page stays open; a
			// non-null path that fails HasValue changes nothing.
			if (path == null)
			{
				_resultHandler?.Invoke(null);
				return;
			}

			if (path.HasValue())
			{
				Page.ImageCapture.StopCamera();
				_imagePath = path;
				Page.ImageDisplay.Path = _imagePath;
				Page.ImageOverlayDisplayContainer.Visible = true;
				Page.ImageOverlayCaptureContainer.Visible = false;
			}
		}

		private void OrientationChange(DeviceOrientation newOrientation)
		{
			Page.Orientation = newOrientation;
			Page.UpdateUI(true);
		}
		#endregion

		public override void Dispose()
		{
			base.Dispose();
		}
	}
}
