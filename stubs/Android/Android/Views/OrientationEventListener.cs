// Part of the stand-in for the Android platform API (no registry serves Mono.Android for .NET here).
using Android.Content;

namespace Android.Views
{
    /// <summary>Device orientation callbacks (no sensor here: enabled or not, nothing fires).</summary>
    public abstract class OrientationEventListener : Java.Lang.Object
    {
        public const int OrientationUnknown = -1;

        protected OrientationEventListener(Context context)
        {
        }

        public bool IsEnabled { get; private set; }

        public bool CanDetectOrientation() => false;

        public void Enable() => IsEnabled = true;

        public void Disable() => IsEnabled = false;

        public abstract void OnOrientationChanged(int orientation);
    }
}
