// Part of the stand-in for the Android platform API (no registry serves Mono.Android for .NET here).
using System;
using Android.Content;

namespace Android.App
{
    /// <summary>A dialog with a message and a spinner; cancelling calls the cancel listener.</summary>
    public class ProgressDialog : AlertDialog
    {
        public ProgressDialog(Context context) : base(context)
        {
            // This stub makes a new ProgressDialog not cancelable; on Android a newly built one is
            // cancelable until SetCancelable changes it.
            SetCancelable(false);
        }

        public ProgressDialog(Context context, int theme) : base(context, theme)
        {
            SetCancelable(false);
        }

        public bool Indeterminate { get; set; } = true;

        public int Progress { get; set; }

        public int Max { get; set; } = 100;

        public static ProgressDialog Show(Context context, string title, string message) => Show(context, title, message, true, false, null);

        public static ProgressDialog Show(Context context, string title, string message, bool indeterminate) => Show(context, title, message, indeterminate, false, null);

        public static ProgressDialog Show(Context context, string title, string message, bool indeterminate, bool cancelable) => Show(context, title, message, indeterminate, cancelable, null);

        public static ProgressDialog Show(Context context, string title, string message, bool indeterminate, bool cancelable, EventHandler cancelListener)
        {
            var d = new ProgressDialog(context);
            d.SetTitle(title);
            d.SetMessage(message);
            d.Indeterminate = indeterminate;
            d.SetCancelable(cancelable);
            if (cancelListener != null)
                d.CancelEvent += cancelListener;
            d.Show();
            return d;
        }
    }
}
