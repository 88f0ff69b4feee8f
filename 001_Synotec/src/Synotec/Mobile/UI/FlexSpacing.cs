/*
 * Four edge thicknesses used for margins and padding, with constructors for all sides equal or for
 * horizontal/vertical pairs.
 */
namespace Synotec.Mobile.UI
{
    public struct FlexSpacing
    {
        public float Left { get; set; }
        public float Top { get; set; }
        public float Right { get; set; }
        public float Bottom { get; set; }

        public FlexSpacing(float ltrb) : this(ltrb, ltrb, ltrb, ltrb) { }

        /// <summary>
        /// Example: new FlexSpacing(4, 8) has left 4, top 8, right 4, bottom 8.
        /// </summary>
        public FlexSpacing(float lr, float tb) : this(lr, tb, lr, tb) { }

        public FlexSpacing(float left, float top, float right, float bottom)
        {
            Left = left;
            Top = top;
            Right = right;
            Bottom = bottom;
        }

        public bool Empty => Left == 0 && Top == 0 && Right == 0 && Bottom == 0;

        public float Thickness(bool vertical) => vertical ? Top + Bottom : Left + Right;

        public float Vertical() => Thickness(true);

        public float Horizontal() => Thickness(false);

        /// <summary>
        /// Returns the edge at the end of the main axis. Reverse directions flip it: a horizontal
        /// axis gives Left for RowReverse and Right for every other direction.
        /// </summary>
        public float TrailingEdge(FlexDirection direction, bool vertical)
        {
            if (!vertical)
                return direction == FlexDirection.RowReverse ? Left : Right;
            return direction == FlexDirection.ColumnReverse ? Top : Bottom;
        }

        public override string ToString() => $"l:{Left} t:{Top} r:{Right} b:{Bottom}";
    }
}
