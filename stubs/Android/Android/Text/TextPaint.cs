// Part of the stand-in for the Android platform API (no registry serves Mono.Android for .NET here).
using Android.Graphics;

namespace Android.Text
{
    /// <summary>Paint for text layout.</summary>
    public class TextPaint : Paint
    {
        public TextPaint()
        {
        }

        public TextPaint(PaintFlags flags) : base(flags)
        {
        }

        public TextPaint(Paint p)
        {
            if (p == null)
                return;
            Flags = p.Flags;
            Color = p.Color;
            TextSize = p.TextSize;
            SetTypeface(p.Typeface);
        }
    }
}
