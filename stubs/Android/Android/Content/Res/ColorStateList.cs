// Part of the stand-in for the Android platform API (no registry serves Mono.Android for .NET here).

namespace Android.Content.Res
{
    /// <summary>Colours per view state set.</summary>
    public class ColorStateList : Java.Lang.Object
    {
        readonly int[][] states;
        readonly int[] colors;

        public ColorStateList(int[][] states, int[] colors)
        {
            this.states = states;
            this.colors = colors;
        }

        public int DefaultColor => colors != null && colors.Length > 0 ? colors[colors.Length - 1] : 0;

        public static ColorStateList ValueOf(Android.Graphics.Color color) => new ColorStateList(new[] { new int[0] }, new int[] { color });

        /// <summary>The colour of the first state set all of whose states (negative: absent) match, or the default.</summary>
        public int GetColorForState(int[] stateSet, int defaultColor)
        {
            if (states == null)
                return defaultColor;
            for (int i = 0; i < states.Length && i < colors.Length; i++)
            {
                bool match = true;
                foreach (var s in states[i])
                {
                    bool has = System.Array.IndexOf(stateSet ?? new int[0], System.Math.Abs(s)) >= 0;
                    if (s > 0 ? !has : has)
                    {
                        match = false;
                        break;
                    }
                }
                if (match)
                    return colors[i];
            }
            return defaultColor;
        }
    }
}
