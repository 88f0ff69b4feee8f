// Part of the stand-in for the Android platform API (no registry serves Mono.Android for .NET here).

namespace Android.Graphics
{
    /// <summary>A colour filter of one colour and a blend mode.</summary>
    public class PorterDuffColorFilter : ColorFilter
    {
        public PorterDuffColorFilter(Color color, PorterDuff.Mode mode)
        {
            Color = color;
            Mode = mode;
        }

        public Color Color { get; }

        public PorterDuff.Mode Mode { get; }
    }
}
