// Part of the stand-in for the Android platform API (no registry serves Mono.Android for .NET here).

namespace Android.Media
{
    /// <summary>Audio stream types.</summary>
    public enum Stream
    {
        VoiceCall = 0,
        System = 1,
        Ring = 2,
        Music = 3,
        Alarm = 4,
        Notification = 5,
        Dtmf = 8,
        Accessibility = 10,
    }
}
