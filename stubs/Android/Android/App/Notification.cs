// Part of the stand-in for the Android platform API (no registry serves Mono.Android for .NET here).

namespace Android.App
{
    /// <summary>A status-bar notification.</summary>
    public class Notification : Java.Lang.Object
    {
    }
}
