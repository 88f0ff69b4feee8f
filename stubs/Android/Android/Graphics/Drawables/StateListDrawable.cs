// Part of the stand-in for the Android platform API (no registry serves Mono.Android for .NET here).
using System.Collections.Generic;
using Android.Graphics;

namespace Android.Graphics.Drawables
{
    /// <summary>Picks a drawable by view state (first matching state set; negative ids mean "not in that state").</summary>
    public class StateListDrawable : Drawable
    {
        readonly List<(int[] States, Drawable Drawable)> states = new List<(int[], Drawable)>();

        public void AddState(int[] stateSet, Drawable drawable) => states.Add((stateSet ?? new int[0], drawable));

        public int StateCount => states.Count;

        public Drawable Current => Pick(new int[0]);

        /// <summary>The drawable for the given view states.</summary>
        public Drawable Pick(int[] viewStates)
        {
            foreach (var (set, d) in states)
            {
                bool match = true;
                foreach (var s in set)
                {
                    bool has = System.Array.IndexOf(viewStates, System.Math.Abs(s)) >= 0;
                    if (s > 0 ? !has : has)
                    {
                        match = false;
                        break;
                    }
                }
                if (match)
                    return d;
            }
            return null;
        }

        public override void Draw(Canvas canvas) => Current?.Draw(canvas);

        public override int Opacity => -3;

        public override void SetAlpha(int alpha)
        {
            foreach (var (_, d) in states)
                d?.SetAlpha(alpha);
        }

        public override void SetColorFilter(ColorFilter colorFilter)
        {
        }
    }
}
