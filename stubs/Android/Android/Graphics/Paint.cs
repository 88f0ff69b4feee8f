// Part of the stand-in for the Android platform API (no registry serves Mono.Android for .NET here).

namespace Android.Graphics
{
    /// <summary>Drawing style: colour, text size, typeface (held only).</summary>
    public class Paint : Java.Lang.Object
    {
        public Paint()
        {
        }

        public Paint(PaintFlags flags)
        {
            Flags = flags;
        }

        public PaintFlags Flags { get; set; }

        public bool AntiAlias
        {
            get => (Flags & PaintFlags.AntiAlias) != 0;
            set => Flags = value ? Flags | PaintFlags.AntiAlias : Flags & ~PaintFlags.AntiAlias;
        }

        public Color Color { get; set; } = Color.Black;

        public int Alpha
        {
            get => Color.A;
            set => Color = new Color(Color.R, Color.G, Color.B, (byte)value);
        }

        public Style StrokeStyle { get; set; } = Style.Fill;

        public void SetStyle(Style style) => StrokeStyle = style;

        public float StrokeWidth { get; set; }

        /// <summary>Text size in pixels (Android's default is 12).</summary>
        public float TextSize { get; set; } = 12f;

        public Typeface Typeface { get; private set; } = Typeface.Default;

        public Typeface SetTypeface(Typeface typeface)
        {
            Typeface = typeface;
            return typeface;
        }

        public float MeasureText(string text) => Android.StandIn.TextMeasure.Width(text, TextSize);

        /// <summary>Paint styles (a Java enum).</summary>
        public sealed class Style : Java.Lang.Object
        {
            Style(string name)
            {
                Name = name;
            }

            public string Name { get; }

            public static readonly Style Fill = new Style("FILL");
            public static readonly Style Stroke = new Style("STROKE");
            public static readonly Style FillAndStroke = new Style("FILL_AND_STROKE");

            public override string ToString() => Name;
        }
    }
}
