// Part of the stand-in for the Android platform API (no registry serves Mono.Android for .NET here).

namespace Android.Hardware
{
    /// <summary>Which way a camera faces (Camera.CameraInfo.Facing).</summary>
    public enum CameraFacing
    {
        Back = 0,
        Front = 1,
    }
}
