// Part of the stand-in for the Android platform API (no registry serves Mono.Android for .NET here).

namespace Android.Media
{
    /// <summary>Plays tones. The machine here has no speaker: a tone starts (and is not heard) until the generator is released.</summary>
    public class ToneGenerator : Java.Lang.Object
    {
        public const int MaxVolume = 100;

        bool released;

        public ToneGenerator(Stream streamType, int volume)
        {
        }

        /// <summary>True when the tone started (false once released).</summary>
        public virtual bool StartTone(Tone toneType, int durationMs) => !released;

        public virtual void Release() => released = true;
    }
}
