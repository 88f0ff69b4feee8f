// Part of the stand-in for the Android platform API (no registry serves Mono.Android for .NET here).
using Android.OS;

namespace Android.Nfc
{
    /// <summary>A tag held to the phone, with the NDEF message it stores (made by NfcAdapter.HoldTag).</summary>
    public sealed class Tag : Java.Lang.Object, IParcelable
    {
        internal Tag()
        {
        }

        /// <summary>The message stored on the tag (null when it holds none).</summary>
        internal NdefMessage Message { get; set; }

        internal bool Writable { get; set; } = true;
    }
}
