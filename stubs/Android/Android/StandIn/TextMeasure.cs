// Part of the stand-in for the Android platform API (no registry serves Mono.Android for .NET here).
using System;
using System.Collections.Generic;

namespace Android.StandIn
{
    /// <summary>
    /// The deterministic text metrics behind Paint.MeasureText, Layout.GetDesiredWidth, BoringLayout and StaticLayout:
    /// every character is <see cref="CharWidthFactor"/> x text size wide (a space too), a line is
    /// <see cref="LineHeightFactor"/> x text size high (rounded up to whole pixels), and lines wrap greedily at spaces
    /// (a word longer than the width is broken by characters).
    /// </summary>
    public static class TextMeasure
    {
        /// <summary>Width of one character, in text sizes.</summary>
        public const float CharWidthFactor = 0.55f;

        /// <summary>Height of one line, in text sizes.</summary>
        public const float LineHeightFactor = 1.2f;

        /// <summary>Width in pixels of one line of text (the widest line when it holds line breaks).</summary>
        public static float Width(string text, float textSize)
        {
            if (string.IsNullOrEmpty(text))
                return 0;
            int longest = 0;
            foreach (var line in text.Split('\n'))
                longest = Math.Max(longest, line.Length);
            return longest * CharWidthFactor * textSize;
        }

        /// <summary>Height in pixels of one line.</summary>
        public static int LineHeight(float textSize) => (int)Math.Ceiling(textSize * LineHeightFactor);

        /// <summary>The text broken into lines no wider than the width (explicit line breaks kept).</summary>
        public static IList<string> Wrap(string text, float textSize, int width)
        {
            var lines = new List<string>();
            int perLine = Math.Max(1, (int)Math.Floor(width / Math.Max(0.01f, CharWidthFactor * textSize)));
            foreach (var paragraph in (text ?? "").Split('\n'))
            {
                var rest = paragraph;
                while (rest.Length > perLine)
                {
                    int cut = rest.LastIndexOf(' ', perLine);
                    if (cut <= 0)
                    {
                        lines.Add(rest.Substring(0, perLine));
                        rest = rest.Substring(perLine);
                    }
                    else
                    {
                        lines.Add(rest.Substring(0, cut));
                        rest = rest.Substring(cut + 1);
                    }
                }
                lines.Add(rest);
            }
            return lines;
        }
    }
}
