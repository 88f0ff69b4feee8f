// Part of the stand-in for the Android platform API (no registry serves Mono.Android for .NET here).

namespace Android.Views
{
    /// <summary>Holds a drawing surface and its callbacks.</summary>
    public interface ISurfaceHolder : Android.Runtime.IJavaObject
    {
        void AddCallback(ISurfaceHolderCallback callback);

        void RemoveCallback(ISurfaceHolderCallback callback);

        void SetType(SurfaceType type);

        void SetFixedSize(int width, int height);

        void SetKeepScreenOn(bool screenOn);
    }
}
