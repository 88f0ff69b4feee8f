// Part of the stand-in for the Android platform API (no registry serves Mono.Android for .NET here).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Android.OS;

namespace Android.Nfc
{
    /// <summary>An NDEF record: its type name format (TNF), type, id and payload, with Android's MIME and URI readings.</summary>
    public sealed class NdefRecord : Java.Lang.Object, IParcelable
    {
        public const short TnfEmpty = 0;
        public const short TnfWellKnown = 1;
        public const short TnfMimeMedia = 2;
        public const short TnfAbsoluteUri = 3;
        public const short TnfExternalType = 4;
        public const short TnfUnknown = 5;
        public const short TnfUnchanged = 6;

        static readonly byte[] rtdText = { 0x54 };
        static readonly byte[] rtdUri = { 0x55 };

        /// <summary>The well-known URI record's abbreviations, by the payload's first byte (NFC Forum URI RTD).</summary>
        static readonly string[] uriPrefixes =
        {
            "", "http://www.", "https://www.", "http://", "https://", "tel:", "mailto:", "ftp://anonymous:anonymous@",
            "ftp://ftp.", "ftps://", "sftp://", "smb://", "nfs://", "ftp://", "dav://", "news:", "telnet://", "imap:",
            "rtsp://", "urn:", "pop:", "sip:", "sips:", "tftp:", "btspp://", "btl2cap://", "btgoep://", "tcpobex://",
            "irdaobex://", "file://", "urn:epc:id:", "urn:epc:tag:", "urn:epc:pat:", "urn:epc:raw:", "urn:epc:", "urn:nfc:",
        };

        readonly short tnf;
        readonly byte[] type, id, payload;

        public NdefRecord(short tnf, byte[] type, byte[] id, byte[] payload)
        {
            type ??= new byte[0];
            id ??= new byte[0];
            payload ??= new byte[0];
            // Only these range, TNF_UNCHANGED and TNF_EMPTY checks run here; Android also rejects
            // a non-empty type on an unknown (5) or reserved (7) TNF, which this stub accepts.
            if (tnf < TnfEmpty || tnf > 7)
                throw new ArgumentException("TNF out of range " + tnf);
            if (tnf == TnfUnchanged)
                throw new ArgumentException("unexpected TNF_UNCHANGED in first chunk or unchunked record");
            if (tnf == TnfEmpty && (type.Length != 0 || id.Length != 0 || payload.Length != 0))
                throw new ArgumentException("unexpected data in TNF_EMPTY record");
            this.tnf = tnf;
            this.type = (byte[])type.Clone();
            this.id = (byte[])id.Clone();
            this.payload = (byte[])payload.Clone();
        }

        public static IList<byte> RtdText => Array.AsReadOnly(rtdText);

        public short Tnf => tnf;

        public byte[] GetTypeInfo() => (byte[])type.Clone();

        public byte[] GetId() => (byte[])id.Clone();

        public byte[] GetPayload() => (byte[])payload.Clone();

        /// <summary>A MIME record of the type (lower-cased, parameters dropped) holding the data.</summary>
        public static NdefRecord CreateMime(string mimeType, byte[] mimeData)
        {
            if (mimeType == null)
                throw new ArgumentNullException(nameof(mimeType), "mimeType is null");
            mimeType = NormalizeMimeType(mimeType);
            if (mimeType.Length == 0)
                throw new ArgumentException("mimeType is empty");
            var slash = mimeType.IndexOf('/');
            if (slash == 0)
                throw new ArgumentException("mimeType must have major type");
            if (slash == mimeType.Length - 1)
                throw new ArgumentException("mimeType must have minor type");
            return new NdefRecord(TnfMimeMedia, Encoding.ASCII.GetBytes(mimeType), null, mimeData);
        }

        /// <summary>"text/plain" for a well-known text record, the type of a MIME record, else null.</summary>
        public string ToMimeType()
        {
            if (tnf == TnfWellKnown && type.SequenceEqual(rtdText))
                return "text/plain";
            if (tnf == TnfMimeMedia)
                return NormalizeMimeType(Encoding.ASCII.GetString(type));
            return null;
        }

        /// <summary>The URI of a well-known URI record, an absolute-URI record or an external-type record, else null.</summary>
        public Android.Net.Uri ToUri()
        {
            switch (tnf)
            {
                case TnfWellKnown:
                    // A well-known smart-poster record gives null in this stub, unlike Android,
                    // which returns the URI of the first URI record nested in its payload.
                    if (!type.SequenceEqual(rtdUri) || payload.Length < 1 || payload[0] >= uriPrefixes.Length)
                        return null;
                    return ParseNormalized(uriPrefixes[payload[0]] + Encoding.UTF8.GetString(payload, 1, payload.Length - 1));
                case TnfAbsoluteUri:
                    return ParseNormalized(Encoding.UTF8.GetString(type));
                case TnfExternalType:
                    return Android.Net.Uri.Parse("vnd.android.nfc://ext/" + Encoding.ASCII.GetString(type));
            }
            return null;
        }

        static string NormalizeMimeType(string mimeType)
        {
            mimeType = mimeType.Trim().ToLowerInvariant();
            var semicolon = mimeType.IndexOf(';');
            return semicolon < 0 ? mimeType : mimeType.Substring(0, semicolon);
        }

        /// <summary>The URI with its scheme lower-cased.</summary>
        static Android.Net.Uri ParseNormalized(string uri)
        {
            var colon = uri.IndexOf(':');
            return Android.Net.Uri.Parse(colon > 0 ? uri.Substring(0, colon).ToLowerInvariant() + uri.Substring(colon) : uri);
        }
    }
}
