// Part of the stand-in for the Android platform API (no registry serves Mono.Android for .NET here).
using System;

namespace Android.Content
{
    /// <summary>An item of a multi-choice dialog list was toggled.</summary>
    public class DialogMultiChoiceClickEventArgs : EventArgs
    {
        public DialogMultiChoiceClickEventArgs(int which, bool isChecked)
        {
            Which = which;
            IsChecked = isChecked;
        }

        public int Which { get; }

        public bool IsChecked { get; }
    }
}
