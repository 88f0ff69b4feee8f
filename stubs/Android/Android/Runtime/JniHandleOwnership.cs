// Part of the stand-in for the Android platform API (no registry serves Mono.Android for .NET here).

namespace Android.Runtime
{
    /// <summary>How a JNI handle passed to a peer constructor is owned.</summary>
    public enum JniHandleOwnership
    {
        DoNotTransfer = 0,
        TransferLocalRef = 1,
        TransferGlobalRef = 2,
    }
}
