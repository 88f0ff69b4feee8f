// Part of the stand-in for the Android platform API (no registry serves Mono.Android for .NET here).

namespace Android.Graphics
{
    /// <summary>A font family and style (held only; nothing renders text here).</summary>
    public class Typeface : Java.Lang.Object
    {
        Typeface(string family, TypefaceStyle style)
        {
            Family = family;
            Style = style;
        }

        public static Typeface Default { get; } = new Typeface("sans-serif", TypefaceStyle.Normal);

        public static Typeface DefaultBold { get; } = new Typeface("sans-serif", TypefaceStyle.Bold);

        public static Typeface Monospace { get; } = new Typeface("monospace", TypefaceStyle.Normal);

        public static Typeface SansSerif { get; } = new Typeface("sans-serif", TypefaceStyle.Normal);

        public static Typeface Serif { get; } = new Typeface("serif", TypefaceStyle.Normal);

        public string Family { get; }

        public TypefaceStyle Style { get; }

        public bool IsBold => (Style & TypefaceStyle.Bold) != 0;

        public bool IsItalic => (Style & TypefaceStyle.Italic) != 0;

        public static Typeface Create(string familyName, TypefaceStyle style) => new Typeface(familyName ?? "sans-serif", style);

        public static Typeface Create(Typeface family, TypefaceStyle style) => new Typeface(family?.Family ?? "sans-serif", style);

        /// <summary>
        /// Builds a new Typeface on every call, unlike Android, which returns one shared instance
        /// per style, so reference comparisons between results differ.
        /// </summary>
        public static Typeface DefaultFromStyle(TypefaceStyle style) => new Typeface("sans-serif", style);
    }
}
