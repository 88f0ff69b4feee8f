// Part of the stand-in for the Android platform API (no registry serves Mono.Android for .NET here).
using System;
using Android.Content;
using Android.Runtime;
using Android.Util;

namespace Android.Widget
{
    /// <summary>Scrolls its one child vertically; the child is as tall as its content.</summary>
    public class ScrollView : FrameLayout
    {
        public ScrollView(Context context) : base(context)
        {
        }

        public ScrollView(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }

        protected ScrollView(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer)
        {
        }

        public bool FillViewport { get; set; }

        public bool SmoothScrollingEnabled { get; set; } = true;

        int ContentHeight => ChildCount == 0 ? 0 : GetChildAt(0).Height;

        public override bool CanScrollVertically(int direction)
        {
            int range = Math.Max(0, ContentHeight - (Height - PaddingTop - PaddingBottom));
            return direction < 0 ? ScrollY > 0 : ScrollY < range;
        }

        /// <summary>
        /// Scrolls at once, whether or not SmoothScrollingEnabled is set, whereas Android's
        /// ScrollView animates smooth scrolls when that flag is on.
        /// </summary>
        public void SmoothScrollTo(int x, int y) => ScrollTo(x, Math.Clamp(y, 0, Math.Max(0, ContentHeight - Height)));

        public void SmoothScrollBy(int dx, int dy) => SmoothScrollTo(ScrollX + dx, ScrollY + dy);

        public bool FullScroll(Android.Views.FocusSearchDirection direction)
        {
            // Any direction except Up goes to the bottom. This always returns true and moves no
            // focus, whereas Android's fullScroll also focuses the first or last focusable view
            // and reports whether it scrolled.
            SmoothScrollTo(0, direction == Android.Views.FocusSearchDirection.Up ? 0 : ContentHeight);
            return true;
        }

        protected override void OnLayout(bool changed, int l, int t, int r, int b)
        {
            int innerW = Math.Max(0, Width - PaddingLeft - PaddingRight);
            int innerH = Math.Max(0, Height - PaddingTop - PaddingBottom);
            foreach (var c in LaidOutChildren)
            {
                var m = c.LayoutParameters as MarginLayoutParams;
                int w = ChildWidth(c, innerW);
                int h = c.LayoutParameters != null && c.LayoutParameters.Height >= 0 ? c.LayoutParameters.Height : c.MeasureContentHeight(w);
                if (FillViewport)
                    h = Math.Max(h, innerH);
                int x = PaddingLeft + (m?.LeftMargin ?? 0), y = PaddingTop + (m?.TopMargin ?? 0);
                c.Layout(x, y, x + w, y + h);
            }
        }
    }
}
