// Part of the stand-in for the Android platform API (no registry serves Mono.Android for .NET here).
using System;
using Android.Content;
using Android.Runtime;
using Android.Util;

namespace Android.Widget
{
    /// <summary>Base of spinners: an adapter whose selected item is shown.</summary>
    public abstract class AbsSpinner : AdapterView<ISpinnerAdapter>
    {
        ISpinnerAdapter adapter;

        protected AbsSpinner(Context context) : base(context)
        {
        }

        protected AbsSpinner(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }

        protected AbsSpinner(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer)
        {
        }

        public override ISpinnerAdapter Adapter
        {
            get => adapter;
            set
            {
                adapter = value;
                AdapterChanged();
            }
        }

        internal override bool SelectsFirstItem => true;

        public void SetSelection(int position, bool animate) => SetSelection(position);
    }
}
