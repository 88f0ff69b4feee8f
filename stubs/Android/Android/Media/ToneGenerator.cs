// Part of the stand-in for the Android platform API (no registry serves Mono.Android for .NET here).

using System.Collections.Generic;

namespace Android.Media
{
    /// <summary>
    /// Plays tones. The machine here has no speaker: a tone starts (and is not heard) until the generator is released;
    /// the host reads the tones started in <see cref="Played"/>.
    /// </summary>
    public class ToneGenerator : Java.Lang.Object
    {
        public const int MaxVolume = 100;

        static readonly List<Tone> played = new List<Tone>();
        bool released;

        /// <summary>Host hook: every tone started, oldest first.</summary>
        public static IReadOnlyList<Tone> Played
        {
            get
            {
                lock (played)
                    return played.ToArray();
            }
        }

        public ToneGenerator(Stream streamType, int volume)
        {
        }

        /// <summary>True when the tone started (false once released).</summary>
        public virtual bool StartTone(Tone toneType, int durationMs)
        {
            if (released)
                return false;
            lock (played)
                played.Add(toneType);
            return true;
        }

        public virtual void Release() => released = true;
    }
}
