// Part of the stand-in for the Android platform API (no registry serves Mono.Android for .NET here).
using System;
using Android.Content;
using Android.Graphics.Drawables;
using Android.Runtime;
using Android.Util;

namespace Android.Widget
{
    /// <summary>Base of list-like adapter views.</summary>
    public abstract class AbsListView : AdapterView<IListAdapter>
    {
        protected AbsListView(Context context) : base(context)
        {
        }

        protected AbsListView(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }

        protected AbsListView(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer)
        {
        }

        public Drawable Selector { get; set; }

        public ChoiceMode ChoiceMode { get; set; }

        public bool FastScrollEnabled { get; set; }

        public bool SmoothScrollbarEnabled { get; set; } = true;

        public void SetSelector(Drawable selector) => Selector = selector;

        public void SmoothScrollToPosition(int position)
        {
        }

        public override bool CanScrollVertically(int direction) => false;

        /// <summary>Layout params of a list row.</summary>
        public new class LayoutParams : Android.Views.ViewGroup.LayoutParams
        {
            public LayoutParams(int width, int height) : base(width, height)
            {
            }
        }
    }
}
