using System.Linq;
using Android.Graphics;
using Android.Graphics.Drawables;
using Synotec.Mobile.UI;

namespace SyneLix.Utils
{
    /// <summary>
    /// An element background: a fill (one colour, or a top-to-bottom gradient), rounded on the
    /// corners the CornerRadius sets, with an optional border. Radius and border width are in dp.
    /// </summary>
    public class RadiusDrawable : GradientDrawable
    {
        /// <summary>
        /// A gradient over the whole background, no corners and no border.
        /// </summary>
        public RadiusDrawable(int[] colors) : this(colors, null, Color.Transparent, 0)
        {
        }

        public RadiusDrawable(Color[] colors, CornerRadius corners, Color borderColor, int borderWidth)
            : this(colors.Select(c => (int)c).ToArray(), corners, borderColor, borderWidth)
        {
        }

        public RadiusDrawable(int color, CornerRadius corners, Color borderColor, int borderWidth)
            : this(new[] { color, color }, corners, borderColor, borderWidth)
        {
        }

        public RadiusDrawable(int color, CornerRadius corners, int borderWidth)
            : this(new[] { color, color }, corners, Color.Transparent, borderWidth)
        {
        }

        private RadiusDrawable(int[] colors, CornerRadius corners, Color borderColor, int borderWidth)
            : base(Orientation.TopBottom, TwoOrMore(colors))
        {
            if (corners != null && corners.Radius > 0)
            {
                float topLeft = corners.TopLeftValue.Dps(), topRight = corners.TopRightValue.Dps();
                float bottomRight = corners.BottomRightValue.Dps(), bottomLeft = corners.BottomLeftValue.Dps();
                // An x and a y radius per corner, clockwise from the top left.
                SetCornerRadii(new[] { topLeft, topLeft, topRight, topRight, bottomRight, bottomRight, bottomLeft, bottomLeft });
            }
            if (borderWidth > 0)
                SetStroke(borderWidth.Dps(), borderColor);
        }

        /// <summary>
        /// A gradient needs two colours: one colour is a plain fill, none is transparent.
        /// </summary>
        private static int[] TwoOrMore(int[] colors)
        {
            if (colors == null || colors.Length == 0)
                return new[] { 0, 0 };
            return colors.Length == 1 ? new[] { colors[0], colors[0] } : colors;
        }
    }
}
