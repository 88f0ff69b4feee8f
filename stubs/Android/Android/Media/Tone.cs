// Part of the stand-in for the Android platform API (no registry serves Mono.Android for .NET here).

namespace Android.Media
{
    /// <summary>Tones a ToneGenerator plays (the proprietary beeps).</summary>
    public enum Tone
    {
        PropBeep = 24,
        PropAck = 25,
        PropNack = 26,
        PropPrompt = 27,
        PropBeep2 = 28,
    }
}
