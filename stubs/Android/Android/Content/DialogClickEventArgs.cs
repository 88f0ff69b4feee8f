// Part of the stand-in for the Android platform API (no registry serves Mono.Android for .NET here).
using System;

namespace Android.Content
{
    /// <summary>A dialog button or list item was clicked: Which is the button (-1 positive, -2 negative, -3 neutral) or the item index.</summary>
    public class DialogClickEventArgs : EventArgs
    {
        public DialogClickEventArgs(int which)
        {
            Which = which;
        }

        public int Which { get; }
    }
}
