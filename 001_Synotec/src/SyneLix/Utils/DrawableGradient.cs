/*
 * Builds a rounded rectangle filled with a top-to-bottom linear gradient, with a chainable call
 * that sets its opacity from a percentage.
 */
using Android.Graphics.Drawables;

namespace SyneLix.Utils
{
    public class DrawableGradient : GradientDrawable
    {
        public DrawableGradient(int[] colors, int cornerRadius) : base(Orientation.TopBottom, colors)
        {
            SetShape(ShapeType.Rectangle);
            SetGradientType(GradientType.LinearGradient);
            SetCornerRadius(cornerRadius);
        }

        public DrawableGradient SetTransparency(int transparencyPercent)
        {
            // Integer division maps percent to alpha, e.g. 40 gives 255 - 102 = 153, 0 stays
            // opaque and 100 gives 0.
            Alpha = (255 - ((255 * transparencyPercent) / 100));
            return this;
        }
    }
}
