// Part of the stand-in for the Android platform API (no registry serves Mono.Android for .NET here).
using System;
using Android.OS;

namespace Android.Nfc
{
    /// <summary>An NDEF message: one or more records.</summary>
    public sealed class NdefMessage : Java.Lang.Object, IParcelable
    {
        readonly NdefRecord[] records;

        public NdefMessage(NdefRecord[] records)
        {
            if (records == null)
                throw new ArgumentNullException(nameof(records));
            if (records.Length < 1)
                throw new ArgumentException("must have at least one record");
            foreach (var r in records)
                if (r == null)
                    throw new ArgumentNullException(nameof(records), "records cannot contain null");
            this.records = (NdefRecord[])records.Clone();
        }

        public NdefRecord[] GetRecords() => (NdefRecord[])records.Clone();
    }
}
