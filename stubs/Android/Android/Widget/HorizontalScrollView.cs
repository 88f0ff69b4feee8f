// Part of the stand-in for the Android platform API (no registry serves Mono.Android for .NET here).
using System;
using Android.Content;
using Android.Runtime;
using Android.Util;

namespace Android.Widget
{
    /// <summary>Scrolls its one child horizontally; the child is as wide as its content.</summary>
    public class HorizontalScrollView : FrameLayout
    {
        public HorizontalScrollView(Context context) : base(context)
        {
        }

        public HorizontalScrollView(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }

        protected HorizontalScrollView(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer)
        {
        }

        public bool FillViewport { get; set; }

        int ContentWidth => ChildCount == 0 ? 0 : GetChildAt(0).Width;

        public override bool CanScrollHorizontally(int direction)
        {
            int range = Math.Max(0, ContentWidth - (Width - PaddingLeft - PaddingRight));
            return direction < 0 ? ScrollX > 0 : ScrollX < range;
        }

        /// <summary>
        /// Jumps at once through ScrollTo, with x clamped between 0 and the child's width minus
        /// this view's width, whereas Android's HorizontalScrollView animates to the target.
        /// </summary>
        public void SmoothScrollTo(int x, int y) => ScrollTo(Math.Clamp(x, 0, Math.Max(0, ContentWidth - Width)), y);

        public void SmoothScrollBy(int dx, int dy) => SmoothScrollTo(ScrollX + dx, ScrollY + dy);

        protected override void OnLayout(bool changed, int l, int t, int r, int b)
        {
            int innerW = Math.Max(0, Width - PaddingLeft - PaddingRight);
            int innerH = Math.Max(0, Height - PaddingTop - PaddingBottom);
            foreach (var c in LaidOutChildren)
            {
                var m = c.LayoutParameters as MarginLayoutParams;
                int w = c.LayoutParameters != null && c.LayoutParameters.Width >= 0 ? c.LayoutParameters.Width : c.MeasureContentWidth(int.MaxValue / 4);
                if (FillViewport)
                    w = Math.Max(w, innerW);
                int h = ChildHeight(c, w, innerH);
                int x = PaddingLeft + (m?.LeftMargin ?? 0), y = PaddingTop + (m?.TopMargin ?? 0);
                c.Layout(x, y, x + w, y + h);
            }
        }
    }
}
