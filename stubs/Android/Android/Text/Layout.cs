// Part of the stand-in for the Android platform API (no registry serves Mono.Android for .NET here).
using System;
using System.Collections.Generic;
using Android.StandIn;

namespace Android.Text
{
    /// <summary>
    /// Laid-out text: its lines at a width, and the resulting Width/Height, measured with the stand-in's text metrics
    /// (Android.StandIn.TextMeasure: each character CharWidthFactor x text size wide, each line LineHeightFactor x text size high).
    /// </summary>
    public abstract class Layout : Java.Lang.Object
    {
        readonly IList<string> lines;
        readonly int lineHeight;

        internal Layout(string text, TextPaint paint, int width, Alignment align, float spacingMult, float spacingAdd, bool wrap)
        {
            Text = text ?? "";
            Paint = paint;
            Width = width;
            TextAlignment = align ?? Alignment.AlignNormal;
            SpacingMultiplier = spacingMult;
            SpacingAdd = spacingAdd;
            float size = paint?.TextSize ?? 12f;
            lines = wrap ? TextMeasure.Wrap(Text, size, Math.Max(1, width)) : new List<string> { Text };
            lineHeight = (int)Math.Ceiling(TextMeasure.LineHeight(size) * spacingMult + spacingAdd);
        }

        public string Text { get; }

        public TextPaint Paint { get; }

        public int Width { get; }

        public int Height => lines.Count * lineHeight;

        public int LineCount => lines.Count;

        public Alignment TextAlignment { get; }

        public float SpacingMultiplier { get; }

        public float SpacingAdd { get; }

        public int GetLineTop(int line) => line * lineHeight;

        public int GetLineBottom(int line) => (line + 1) * lineHeight;

        public float GetLineWidth(int line) => TextMeasure.Width(lines[line], Paint?.TextSize ?? 12f);

        /// <summary>Width of the text on one line (its widest explicit line).</summary>
        public static float GetDesiredWidth(string source, TextPaint paint) => TextMeasure.Width(source, paint?.TextSize ?? 12f);

        public static float GetDesiredWidth(string source, int start, int end, TextPaint paint) => GetDesiredWidth(source?.Substring(start, end - start), paint);

        /// <summary>Text alignments (a Java enum).</summary>
        public sealed class Alignment : Java.Lang.Object
        {
            Alignment(string name)
            {
                Name = name;
            }

            public string Name { get; }

            public static readonly Alignment AlignNormal = new Alignment("ALIGN_NORMAL");
            public static readonly Alignment AlignOpposite = new Alignment("ALIGN_OPPOSITE");
            public static readonly Alignment AlignCenter = new Alignment("ALIGN_CENTER");

            public override string ToString() => Name;
        }
    }
}
