// Part of the stand-in for the Android platform API (no registry serves Mono.Android for .NET here).
using System;
using System.Linq;
using Android.App;
using Android.Content;
using Android.Runtime;
using Android.Util;
using Android.Views;

namespace Android.Widget
{
    /// <summary>
    /// A drop-down choice. Its children are the adapter's rows, of which only the selected one is shown; a click opens
    /// the choices as a dialog list (Android.StandIn.Host.TopDialog, pick with AlertDialog.PerformItemClick), and picking
    /// one selects it (ItemSelected follows on the main thread).
    /// </summary>
    public class Spinner : AbsSpinner
    {
        public Spinner(Context context) : base(context)
        {
        }

        public Spinner(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }

        public Spinner(Context context, SpinnerMode mode) : base(context)
        {
        }

        protected Spinner(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer)
        {
        }

        public string Prompt { get; set; }

        public override bool PerformClick()
        {
            bool handled = base.PerformClick();
            var adapter = Adapter;
            if (adapter == null || adapter.Count == 0)
                return handled;
            var items = Enumerable.Range(0, adapter.Count).Select(i => adapter.GetItem(i)?.ToString() ?? "").ToArray();
            new AlertDialog.Builder(Context)
                .SetTitle(Prompt)
                .SetItems(items, (s, e) => SetSelection(e.Which))
                .Show();
            return true;
        }

        internal override int MeasureContentHeight(int width)
        {
            var row = SelectedView;
            int inner = Math.Max(0, width - PaddingLeft - PaddingRight);
            int h = row == null ? 0 : ChildHeight(row, ChildWidth(row, inner), 0);
            return Math.Max(MinimumHeight, h + PaddingTop + PaddingBottom);
        }

        protected override void OnLayout(bool changed, int l, int t, int r, int b)
        {
            int innerW = Math.Max(0, Width - PaddingLeft - PaddingRight);
            var selected = SelectedView;
            for (int i = 0; i < ChildCount; i++)
            {
                var c = GetChildAt(i);
                if (c == selected)
                {
                    int w = ChildWidth(c, innerW);
                    c.Layout(PaddingLeft, PaddingTop, PaddingLeft + w, PaddingTop + ChildHeight(c, w, 0));
                }
                else
                    c.Layout(0, 0, 0, 0);
            }
        }
    }
}
