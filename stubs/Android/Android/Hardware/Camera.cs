// Part of the stand-in for the Android platform API (no registry serves Mono.Android for .NET here).
using System.Collections.Generic;
using Android.StandIn;
using Android.Views;

namespace Android.Hardware
{
    /// <summary>
    /// The old camera API over a camera that is not there: opening, parameters, preview and focus work as state, and
    /// frames and pictures arrive only when the host delivers them (<see cref="DeliverPreviewFrame"/>,
    /// <see cref="DeliverPicture"/>) to the camera that is open (<see cref="Current"/>).
    /// Callbacks run on the main thread, as on a device.
    /// </summary>
    public class Camera : Java.Lang.Object
    {
        static readonly object gate = new object();
        static Camera current;

        Parameters parameters = new Parameters();
        IPreviewCallback previewCallback;
        IShutterCallback shutterCallback;
        IPictureCallback rawCallback;
        IPictureCallback jpegCallback;
        bool released;

        Camera()
        {
        }

        /// <summary>Host hook: the camera the app has open (null when none is).</summary>
        public static Camera Current
        {
            get
            {
                lock (gate)
                    return current;
            }
        }

        /// <summary>Host hook: true while the preview runs (frames are wanted).</summary>
        public bool IsPreviewing { get; private set; }

        /// <summary>Host hook: true after TakePicture, until the host delivers the picture.</summary>
        public bool IsTakingPicture => jpegCallback != null || rawCallback != null || shutterCallback != null;

        /// <summary>The device has one back-facing camera, id 0.</summary>
        public static Camera Open(int cameraId)
        {
            var camera = new Camera();
            lock (gate)
                current = camera;
            return camera;
        }

        public static void GetCameraInfo(int cameraId, CameraInfo cameraInfo)
        {
            cameraInfo.Facing = CameraFacing.Back;
            cameraInfo.Orientation = 90;
        }

        /// <summary>A copy of the camera's settings; SetParameters applies a changed copy.</summary>
        public Parameters GetParameters() => parameters.Copy();

        public void SetParameters(Parameters value)
        {
            if (value != null)
                parameters = value.Copy();
        }

        public void SetPreviewDisplay(ISurfaceHolder holder)
        {
        }

        public void SetPreviewCallback(IPreviewCallback cb)
        {
            previewCallback = cb;
        }

        public void SetDisplayOrientation(int degrees)
        {
        }

        public void StartPreview()
        {
            if (!released)
                IsPreviewing = true;
        }

        public void StopPreview()
        {
            IsPreviewing = false;
        }

        /// <summary>Focuses at once and reports success on the main thread.</summary>
        public void AutoFocus(IAutoFocusCallback cb)
        {
            if (cb != null && !released)
                MainThread.Post(() => cb.OnAutoFocus(true, this));
        }

        /// <summary>Waits for the host's picture (DeliverPicture); the preview stops, as on a device.</summary>
        public void TakePicture(IShutterCallback shutter, IPictureCallback raw, IPictureCallback jpeg)
        {
            if (released)
                return;
            shutterCallback = shutter;
            rawCallback = raw;
            jpegCallback = jpeg;
        }

        public void Release()
        {
            released = true;
            IsPreviewing = false;
            previewCallback = null;
            shutterCallback = null;
            rawCallback = null;
            jpegCallback = null;
            lock (gate)
                if (current == this)
                    current = null;
        }

        /// <summary>Host hook: hands one preview frame (NV21 bytes of the preview size) to the preview callback; false when none runs.</summary>
        public bool DeliverPreviewFrame(byte[] data)
        {
            var cb = previewCallback;
            if (cb == null || !IsPreviewing)
                return false;
            MainThread.Post(() =>
            {
                if (!released)
                    cb.OnPreviewFrame(data, this);
            });
            return true;
        }

        /// <summary>
        /// Host hook: completes a TakePicture with these JPEG bytes: shutter, then the raw callback (raw data is
        /// not kept, so it gets null), then the JPEG callback. False when no picture is being taken.
        /// </summary>
        public bool DeliverPicture(byte[] jpeg)
        {
            if (!IsTakingPicture)
                return false;
            var shutter = shutterCallback;
            var raw = rawCallback;
            var jpegCb = jpegCallback;
            shutterCallback = null;
            rawCallback = null;
            jpegCallback = null;
            IsPreviewing = false;
            MainThread.Post(() =>
            {
                if (released)
                    return;
                shutter?.OnShutter();
                raw?.OnPictureTaken(null, this);
                jpegCb?.OnPictureTaken(jpeg, this);
            });
            return true;
        }

        /// <summary>A picture or preview size.</summary>
        public class Size : Java.Lang.Object
        {
            public Size(Camera outer, int w, int h)
            {
                Width = w;
                Height = h;
            }

            public int Width { get; set; }

            public int Height { get; set; }
        }

        /// <summary>Camera settings.</summary>
        public class Parameters : Java.Lang.Object
        {
            public const string FocusModeAuto = "auto";
            public const string FocusModeContinuousPicture = "continuous-picture";
            public const string FocusModeContinuousVideo = "continuous-video";
            public const string FocusModeMacro = "macro";

            static readonly int[][] previewSizes = { new[] { 1920, 1080 }, new[] { 1280, 720 }, new[] { 1440, 1080 }, new[] { 960, 720 }, new[] { 640, 480 }, new[] { 320, 240 } };
            static readonly string[] focusModes = { FocusModeAuto, FocusModeContinuousPicture, FocusModeContinuousVideo, FocusModeMacro };

            int previewWidth = 1920;
            int previewHeight = 1080;

            internal Parameters()
            {
                FocusMode = FocusModeAuto;
            }

            public IList<Size> SupportedPreviewSizes
            {
                get
                {
                    var list = new List<Size>();
                    foreach (var s in previewSizes)
                        list.Add(new Size(null, s[0], s[1]));
                    return list;
                }
            }

            public IList<string> SupportedFocusModes => new List<string>(focusModes);

            public string FocusMode { get; set; }

            /// <summary>The preview frame size (host hook: DeliverPreviewFrame takes NV21 frames of this size).</summary>
            public Size PreviewSize => new Size(null, previewWidth, previewHeight);

            public void SetPreviewSize(int width, int height)
            {
                previewWidth = width;
                previewHeight = height;
            }

            internal Parameters Copy()
            {
                return new Parameters { FocusMode = FocusMode, previewWidth = previewWidth, previewHeight = previewHeight };
            }
        }

        /// <summary>Where a camera faces and how its sensor is mounted.</summary>
        public class CameraInfo : Java.Lang.Object
        {
            public CameraFacing Facing { get; set; }

            public int Orientation { get; set; }
        }

        public interface IPreviewCallback : Android.Runtime.IJavaObject
        {
            void OnPreviewFrame(byte[] data, Camera camera);
        }

        public interface IAutoFocusCallback : Android.Runtime.IJavaObject
        {
            void OnAutoFocus(bool success, Camera camera);
        }

        public interface IPictureCallback : Android.Runtime.IJavaObject
        {
            void OnPictureTaken(byte[] data, Camera camera);
        }

        public interface IShutterCallback : Android.Runtime.IJavaObject
        {
            void OnShutter();
        }
    }
}
