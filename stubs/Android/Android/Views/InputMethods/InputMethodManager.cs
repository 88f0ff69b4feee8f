// Part of the stand-in for the Android platform API (no registry serves Mono.Android for .NET here).
using Android.OS;

namespace Android.Views.InputMethods
{
    /// <summary>The soft keyboard: shown or hidden (no keyboard is drawn).</summary>
    public class InputMethodManager : Java.Lang.Object
    {
        internal InputMethodManager()
        {
        }

        public bool IsAcceptingText => KeyboardShown;

        /// <summary>Whether the keyboard is up (after ShowSoftInput, until HideSoftInputFromWindow).</summary>
        public bool KeyboardShown { get; private set; }

        public bool HideSoftInputFromWindow(IBinder windowToken, HideSoftInputFlags flags)
        {
            var was = KeyboardShown;
            KeyboardShown = false;
            return was;
        }

        public bool ShowSoftInput(View view, ShowFlags flags)
        {
            KeyboardShown = view != null;
            return KeyboardShown;
        }

        public void ToggleSoftInput(ShowFlags showFlags, HideSoftInputFlags hideFlags) => KeyboardShown = !KeyboardShown;
    }
}
