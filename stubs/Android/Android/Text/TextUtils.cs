// Part of the stand-in for the Android platform API (no registry serves Mono.Android for .NET here).

namespace Android.Text
{
    /// <summary>Text helpers.</summary>
    public static class TextUtils
    {
        public static bool IsEmpty(string str) => string.IsNullOrEmpty(str);

        /// <summary>Where to ellipsize text that does not fit (a Java enum).</summary>
        public sealed class TruncateAt : Java.Lang.Object
        {
            TruncateAt(string name)
            {
                Name = name;
            }

            public string Name { get; }

            public static readonly TruncateAt Start = new TruncateAt("START");
            public static readonly TruncateAt Middle = new TruncateAt("MIDDLE");
            public static readonly TruncateAt End = new TruncateAt("END");
            public static readonly TruncateAt Marquee = new TruncateAt("MARQUEE");

            public override string ToString() => Name;
        }
    }
}
