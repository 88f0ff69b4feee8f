// Part of the stand-in for the Android platform API (no registry serves Mono.Android for .NET here).

namespace Android.Views
{
    /// <summary>Surface lifecycle callbacks, called by SurfaceView.</summary>
    public interface ISurfaceHolderCallback : Android.Runtime.IJavaObject
    {
        void SurfaceCreated(ISurfaceHolder holder);

        void SurfaceChanged(ISurfaceHolder holder, Android.Graphics.Format format, int width, int height);

        void SurfaceDestroyed(ISurfaceHolder holder);
    }
}
