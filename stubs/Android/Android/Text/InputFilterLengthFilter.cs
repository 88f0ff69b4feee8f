// Part of the stand-in for the Android platform API (no registry serves Mono.Android for .NET here).

namespace Android.Text
{
    /// <summary>Keeps the text at most Max characters long.</summary>
    public class InputFilterLengthFilter : Java.Lang.Object, IInputFilter
    {
        public InputFilterLengthFilter(int max)
        {
            Max = max;
        }

        public int Max { get; }

        public Java.Lang.ICharSequence FilterFormatted(Java.Lang.ICharSequence source, int start, int end, ISpanned dest, int dstart, int dend)
        {
            int keep = Max - ((dest?.Length() ?? 0) - (dend - dstart));
            if (keep <= 0)
                return new Java.Lang.String("");
            if (keep >= end - start)
                return null;
            return new Java.Lang.String(source.ToString().Substring(start, keep));
        }
    }
}
