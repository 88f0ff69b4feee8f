// Part of the stand-in for the Android platform API (no registry serves Mono.Android for .NET here).

namespace Android.Text
{
    /// <summary>Single-line text that needs no wrapping or bidi work.</summary>
    public class BoringLayout : Layout
    {
        BoringLayout(string source, TextPaint paint, int outerWidth, Alignment align, float spacingMult, float spacingAdd)
            : base(source, paint, outerWidth, align, spacingMult, spacingAdd, false)
        {
        }

        /// <summary>Metrics when the text is "boring" (one line, no tabs), else null.</summary>
        public static Metrics IsBoring(string source, TextPaint paint)
        {
            if (source == null || source.IndexOf('\n') >= 0 || source.IndexOf('\t') >= 0)
                return null;
            var size = paint?.TextSize ?? 12f;
            return new Metrics
            {
                Width = (int)System.Math.Ceiling(Android.StandIn.TextMeasure.Width(source, size)),
                Top = -(int)System.Math.Ceiling(size),
                Bottom = Android.StandIn.TextMeasure.LineHeight(size) - (int)System.Math.Ceiling(size),
            };
        }

        public static BoringLayout Make(string source, TextPaint paint, int outerWidth, Alignment align, float spacingMult, float spacingAdd, Metrics metrics, bool includePad)
        {
            return new BoringLayout(source, paint, outerWidth, align, spacingMult, spacingAdd);
        }

        /// <summary>Font metrics of boring text, with its width.</summary>
        public class Metrics : Java.Lang.Object
        {
            public int Width { get; set; }

            public int Top { get; set; }

            public int Bottom { get; set; }
        }
    }
}
