// Part of the stand-in for the Android platform API (no registry serves Mono.Android for .NET here).
using System;
using System.Linq;
using Android.Content;
using Android.Runtime;
using Android.Util;
using Android.Views;

namespace Android.Widget
{
    /// <summary>Stacks its children in a row or a column (margins, weights).</summary>
    public class LinearLayout : ViewGroup
    {
        Orientation orientation = Orientation.Horizontal;

        public LinearLayout(Context context) : base(context)
        {
        }

        public LinearLayout(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }

        public LinearLayout(Context context, IAttributeSet attrs, int defStyleAttr) : base(context, attrs, defStyleAttr)
        {
        }

        public LinearLayout(Context context, IAttributeSet attrs, int defStyleAttr, int defStyleRes) : base(context, attrs, defStyleAttr, defStyleRes)
        {
        }

        protected LinearLayout(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer)
        {
        }

        public Orientation Orientation
        {
            get => orientation;
            set
            {
                orientation = value;
                RequestLayout();
            }
        }

        public GravityFlags Gravity { get; set; } = GravityFlags.Start | GravityFlags.Top;

        /// <summary>
        /// Stores the flags as given, whereas Android's LinearLayout.setGravity adds START when no
        /// horizontal gravity is given and TOP when no vertical one is.
        /// </summary>
        public void SetGravity(GravityFlags gravity) => Gravity = gravity;

        public float WeightSum { get; set; } = -1f;

        protected override ViewGroup.LayoutParams GenerateDefaultLayoutParams()
        {
            return orientation == Orientation.Horizontal
                ? new LayoutParams(ViewGroup.LayoutParams.WrapContent, ViewGroup.LayoutParams.WrapContent)
                : new LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.WrapContent);
        }

        protected override bool CheckLayoutParams(ViewGroup.LayoutParams p) => p is LayoutParams;

        protected override ViewGroup.LayoutParams GenerateLayoutParams(ViewGroup.LayoutParams p) => new LayoutParams(p);

        static (int, int) Margins(View c, bool vertical)
        {
            var m = c.LayoutParameters as ViewGroup.MarginLayoutParams;
            return vertical ? (m?.TopMargin ?? 0, m?.BottomMargin ?? 0) : (m?.LeftMargin ?? 0, m?.RightMargin ?? 0);
        }

        internal override int MeasureContentWidth(int available)
        {
            if (orientation == Orientation.Vertical)
                return base.MeasureContentWidth(available);
            int inner = Math.Max(0, available - PaddingLeft - PaddingRight), sum = 0;
            foreach (var c in LaidOutChildren)
            {
                var (a, b) = Margins(c, false);
                sum += a + b + (c.LayoutParameters?.Width == ViewGroup.LayoutParams.MatchParent ? 0 : ChildWidth(c, Math.Max(0, inner - sum)));
            }
            return Math.Max(MinimumWidth, sum + PaddingLeft + PaddingRight);
        }

        internal override int MeasureContentHeight(int width)
        {
            if (orientation == Orientation.Horizontal)
                return base.MeasureContentHeight(width);
            int inner = Math.Max(0, width - PaddingLeft - PaddingRight), sum = 0;
            foreach (var c in LaidOutChildren)
            {
                var (a, b) = Margins(c, true);
                sum += a + b + (c.LayoutParameters?.Height == ViewGroup.LayoutParams.MatchParent ? 0 : ChildHeight(c, ChildWidth(c, inner), 0));
            }
            return Math.Max(MinimumHeight, sum + PaddingTop + PaddingBottom);
        }

        /// <summary>Places the children one after the other; the space left is shared by weight.</summary>
        protected override void OnLayout(bool changed, int l, int t, int r, int b)
        {
            // Gravity, both this layout's and each child's LayoutParams.Gravity, is not read here:
            // every child starts at the padding edge plus its margins, whereas Android's
            // LinearLayout aligns children by these gravities.
            bool vertical = orientation == Orientation.Vertical;
            int innerW = Math.Max(0, Width - PaddingLeft - PaddingRight);
            int innerH = Math.Max(0, Height - PaddingTop - PaddingBottom);
            var kids = LaidOutChildren.ToList();
            var sizes = new int[kids.Count];
            int used = 0;
            float weights = 0;
            for (int i = 0; i < kids.Count; i++)
            {
                var c = kids[i];
                var (a, e) = Margins(c, vertical);
                float weight = (c.LayoutParameters as LayoutParams)?.Weight ?? 0;
                weights += weight;
                int along = vertical ? c.LayoutParameters?.Height ?? ViewGroup.LayoutParams.WrapContent : c.LayoutParameters?.Width ?? ViewGroup.LayoutParams.WrapContent;
                if (weight > 0 && along == 0)
                    sizes[i] = 0;
                else if (vertical)
                    sizes[i] = along == ViewGroup.LayoutParams.MatchParent ? Math.Max(0, innerH - used - a - e) : ChildHeight(c, ChildWidth(c, innerW), innerH);
                else
                    sizes[i] = along == ViewGroup.LayoutParams.MatchParent ? Math.Max(0, innerW - used - a - e) : ChildWidth(c, Math.Max(0, innerW - used));
                used += sizes[i] + a + e;
            }
            int left = Math.Max(0, (vertical ? innerH : innerW) - used);
            float total = WeightSum > 0 ? WeightSum : weights;
            int pos = vertical ? PaddingTop : PaddingLeft;
            for (int i = 0; i < kids.Count; i++)
            {
                var c = kids[i];
                var m = c.LayoutParameters as ViewGroup.MarginLayoutParams;
                float weight = (c.LayoutParameters as LayoutParams)?.Weight ?? 0;
                if (weight > 0 && total > 0)
                    sizes[i] += (int)(left * weight / total);
                if (vertical)
                {
                    pos += m?.TopMargin ?? 0;
                    int w = ChildWidth(c, innerW);
                    int x = PaddingLeft + (m?.LeftMargin ?? 0);
                    c.Layout(x, pos, x + w, pos + sizes[i]);
                    pos += sizes[i] + (m?.BottomMargin ?? 0);
                }
                else
                {
                    pos += m?.LeftMargin ?? 0;
                    int h = ChildHeight(c, sizes[i], innerH);
                    int y = PaddingTop + (m?.TopMargin ?? 0);
                    c.Layout(pos, y, pos + sizes[i], y + h);
                    pos += sizes[i] + (m?.RightMargin ?? 0);
                }
            }
        }

        /// <summary>Linear layout params: margins, weight and gravity.</summary>
        public new class LayoutParams : ViewGroup.MarginLayoutParams
        {
            public LayoutParams(int width, int height) : base(width, height)
            {
            }

            public LayoutParams(int width, int height, float weight) : base(width, height)
            {
                Weight = weight;
            }

            public LayoutParams(ViewGroup.LayoutParams source) : base(source)
            {
                if (source is LayoutParams l)
                {
                    Weight = l.Weight;
                    Gravity = l.Gravity;
                }
            }

            public float Weight { get; set; }

            public GravityFlags Gravity { get; set; } = GravityFlags.NoGravity;
        }
    }
}
