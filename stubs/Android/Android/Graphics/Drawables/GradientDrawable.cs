// Part of the stand-in for the Android platform API (no registry serves Mono.Android for .NET here).
using Android.Graphics;

namespace Android.Graphics.Drawables
{
    /// <summary>A shape filled with a colour or gradient, with corner radii and a stroke (held only).</summary>
    public class GradientDrawable : Drawable
    {
        public GradientDrawable()
        {
            GradientOrientation = Orientation.TopBottom;
        }

        public GradientDrawable(Orientation orientation, int[] colors)
        {
            GradientOrientation = orientation;
            Colors = colors;
        }

        public Orientation GradientOrientation { get; set; }

        public int[] Colors { get; private set; }

        public ShapeType Shape { get; private set; } = ShapeType.Rectangle;

        public GradientType GradientType { get; private set; } = GradientType.LinearGradient;

        public float CornerRadius { get; private set; }

        public float[] CornerRadii { get; private set; }

        public int StrokeWidth { get; private set; }

        public int StrokeColor { get; private set; }

        public void SetShape(ShapeType shape) => Shape = shape;

        public void SetGradientType(GradientType gradient) => GradientType = gradient;

        public void SetCornerRadius(float radius)
        {
            CornerRadius = radius;
            CornerRadii = null;
        }

        public void SetCornerRadii(float[] radii) => CornerRadii = radii;

        public void SetColors(int[] colors) => Colors = colors;

        public void SetColor(int argb) => Colors = new[] { argb, argb };

        public void SetStroke(int width, int color)
        {
            StrokeWidth = width;
            StrokeColor = color;
        }

        public void SetStroke(int width, Color color) => SetStroke(width, color.ToArgb());

        /// <summary>
        /// Unlike Android, which draws the shape, gradient, corner radii and stroke inside the
        /// bounds, this stub only floods the whole canvas with the first colour, and nothing when
        /// there are no colours.
        /// </summary>
        public override void Draw(Canvas canvas)
        {
            if (Colors != null && Colors.Length > 0)
                canvas?.DrawColor(new Color(Colors[0]));
        }

        public override int Opacity => -3;

        /// <summary>
        /// Ignored here, whereas Android applies the alpha to the fill and the stroke.
        /// </summary>
        public override void SetAlpha(int alpha)
        {
        }

        /// <summary>
        /// Ignored here, whereas Android applies the filter when drawing.
        /// </summary>
        public override void SetColorFilter(ColorFilter colorFilter)
        {
        }

        /// <summary>Gradient directions (a Java enum).</summary>
        public sealed class Orientation : Java.Lang.Object
        {
            Orientation(string name)
            {
                Name = name;
            }

            public string Name { get; }

            public static readonly Orientation TopBottom = new Orientation("TOP_BOTTOM");
            public static readonly Orientation TrBl = new Orientation("TR_BL");
            public static readonly Orientation RightLeft = new Orientation("RIGHT_LEFT");
            public static readonly Orientation BrTl = new Orientation("BR_TL");
            public static readonly Orientation BottomTop = new Orientation("BOTTOM_TOP");
            public static readonly Orientation BlTr = new Orientation("BL_TR");
            public static readonly Orientation LeftRight = new Orientation("LEFT_RIGHT");
            public static readonly Orientation TlBr = new Orientation("TL_BR");

            public override string ToString() => Name;
        }
    }
}
