// Part of the stand-in for the Android platform API (no registry serves Mono.Android for .NET here).
using System.Collections.Generic;
using Android.Content;
using Android.StandIn;
using Android.Views;

namespace Android.Widget
{
    /// <summary>A short message over the screen; Show records its text in Android.StandIn.Host.Toasts.</summary>
    public class Toast : Java.Lang.Object
    {
        public Toast(Context context)
        {
            Context = context;
        }

        public Context Context { get; }

        public ToastLength Duration { get; set; }

        public View View { get; set; }

        public string Text { get; private set; }

        public bool IsShowing { get; private set; }

        public GravityFlags Gravity { get; private set; }

        public void SetGravity(GravityFlags gravity, int xOffset, int yOffset) => Gravity = gravity;

        public void SetText(string s) => Text = s;

        public static Toast MakeText(Context context, string text, ToastLength duration)
        {
            var t = new Toast(context) { Duration = duration };
            t.SetText(text);
            return t;
        }

        /// <summary>Shows it: the text, or the texts of the custom view's text views, joined by spaces.</summary>
        public void Show()
        {
            IsShowing = true;
            Host.ToastShown(Text ?? CollectText(View));
        }

        public void Cancel() => IsShowing = false;

        static string CollectText(View v)
        {
            var parts = new List<string>();
            void Walk(View view)
            {
                if (view is TextView t && !string.IsNullOrEmpty(t.Text))
                    parts.Add(t.Text);
                if (view is ViewGroup g)
                    for (int i = 0; i < g.ChildCount; i++)
                        Walk(g.GetChildAt(i));
            }
            if (v != null)
                Walk(v);
            return string.Join(" ", parts);
        }
    }
}
