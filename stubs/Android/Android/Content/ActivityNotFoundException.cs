// Part of the stand-in for the Android platform API (no registry serves Mono.Android for .NET here).

namespace Android.Content
{
    /// <summary>No activity handles an Intent.</summary>
    public class ActivityNotFoundException : Java.Lang.RuntimeException
    {
        public ActivityNotFoundException()
        {
        }

        public ActivityNotFoundException(string message) : base(message)
        {
        }
    }
}
