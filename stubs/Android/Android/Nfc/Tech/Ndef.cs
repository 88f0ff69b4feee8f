// Part of the stand-in for the Android platform API (no registry serves Mono.Android for .NET here).
using System.Linq;
using System.Text;

namespace Android.Nfc.Tech
{
    /// <summary>NDEF access to a tag: reads and writes the message the tag stores.</summary>
    public sealed class Ndef : Java.Lang.Object
    {
        readonly Tag tag;
        bool connected;

        Ndef(Tag tag)
        {
            this.tag = tag;
        }

        /// <summary>NDEF access to the tag, or null for none.</summary>
        public static Ndef Get(Tag tag) => tag == null ? null : new Ndef(tag);

        public bool IsWritable => tag.Writable;

        /// <summary>The message on the tag, or null when it holds none.</summary>
        public NdefMessage NdefMessage
        {
            get
            {
                CheckConnected();
                return tag.Message;
            }
        }

        public void Connect()
        {
            if (connected)
                throw new Java.Lang.IllegalStateException("Close other technology first!");
            connected = true;
        }

        public void Close() => connected = false;

        public void WriteNdefMessage(NdefMessage msg)
        {
            CheckConnected();
            if (!tag.Writable)
                throw new Java.IO.IOException("Tag is read-only");
            tag.Message = msg;
            NfcAdapter.TagWritten("written: " + string.Join(", ", msg.GetRecords().Select(r => r.ToMimeType() + " \"" + Encoding.UTF8.GetString(r.GetPayload()) + "\"")));
        }

        public bool CanMakeReadOnly() => true;

        public bool MakeReadOnly()
        {
            CheckConnected();
            tag.Writable = false;
            NfcAdapter.TagWritten("locked");
            return true;
        }

        void CheckConnected()
        {
            if (!connected)
                throw new Java.Lang.IllegalStateException("Call connect() first!");
        }
    }
}
