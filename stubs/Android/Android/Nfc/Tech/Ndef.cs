// Part of the stand-in for the Android platform API (no registry serves Mono.Android for .NET here).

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
        }

        public bool CanMakeReadOnly() => true;

        public bool MakeReadOnly()
        {
            CheckConnected();
            tag.Writable = false;
            return true;
        }

        void CheckConnected()
        {
            if (!connected)
                throw new Java.Lang.IllegalStateException("Call connect() first!");
        }
    }
}
