// Part of the stand-in for the Android platform API (no registry serves Mono.Android for .NET here).
using System;
using System.Linq;
using Android.Content;
using Android.Graphics.Drawables;
using Android.Runtime;
using Android.Util;
using Android.Views;

namespace Android.Widget
{
    /// <summary>A vertical list of the adapter's rows, separated by dividers.</summary>
    public class ListView : AbsListView
    {
        IListAdapter adapter;

        public ListView(Context context) : base(context)
        {
        }

        public ListView(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }

        protected ListView(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer)
        {
        }

        public override IListAdapter Adapter
        {
            get => adapter;
            set
            {
                adapter = value;
                AdapterChanged();
            }
        }

        public Drawable Divider { get; set; } = new ColorDrawable(Android.Graphics.Color.LightGray);

        public int DividerHeight { get; set; } = 1;

        /// <summary>
        /// Moves the selection, with InvalidPosition when unchecking, whereas Android's
        /// ListView.setItemChecked changes the checked state of the choice mode and leaves the
        /// selection alone.
        /// </summary>
        public void SetItemChecked(int position, bool value) => SetSelection(value ? position : InvalidPosition);

        internal override int MeasureContentHeight(int width)
        {
            int inner = Math.Max(0, width - PaddingLeft - PaddingRight), h = 0, n = 0;
            foreach (var c in LaidOutChildren)
            {
                h += ChildHeight(c, ChildWidth(c, inner), 0);
                n++;
            }
            return Math.Max(MinimumHeight, h + Math.Max(0, n - 1) * DividerHeight + PaddingTop + PaddingBottom);
        }

        protected override void OnLayout(bool changed, int l, int t, int r, int b)
        {
            int innerW = Math.Max(0, Width - PaddingLeft - PaddingRight);
            int y = PaddingTop - ScrollY;
            foreach (var c in LaidOutChildren)
            {
                int w = ChildWidth(c, innerW);
                int h = ChildHeight(c, w, 0);
                c.Layout(PaddingLeft, y, PaddingLeft + w, y + h);
                y += h + DividerHeight;
            }
        }
    }
}
