// Part of the stand-in for the Android platform API (no registry serves Mono.Android for .NET here).
using System;

namespace Android.Net
{
    /// <summary>An immutable URI reference; Parse and ToString round-trip the exact text.</summary>
    public abstract class Uri : Java.Lang.Object
    {
        public static readonly Uri Empty = Parse("");

        public static Uri Parse(string uriString)
        {
            if (uriString == null)
                throw new ArgumentNullException(nameof(uriString));
            return new StringUri(uriString);
        }

        public static Uri FromFile(Java.IO.File file)
        {
            return Parse("file://" + file.AbsolutePath);
        }

        public abstract string Scheme { get; }

        public abstract string Authority { get; }

        public abstract string Host { get; }

        public abstract int Port { get; }

        public abstract string Path { get; }

        public abstract string Query { get; }

        public abstract string Fragment { get; }

        public abstract string LastPathSegment { get; }

        public abstract string GetQueryParameter(string key);

        public override bool Equals(object obj) => obj is Uri u && u.ToString() == ToString();

        public override int GetHashCode() => ToString().GetHashCode();

        sealed class StringUri : Uri
        {
            readonly string text;
            readonly System.Uri parsed;

            public StringUri(string text)
            {
                this.text = text;
                // Text that is not an absolute URI gets no parsed form, so Host, Authority, Query
                // and Fragment are null for it. For example, Parse("a?b=1").Query is null here,
                // while Android also parses those parts of relative references.
                System.Uri.TryCreate(text, UriKind.Absolute, out parsed);
            }

            public override string Scheme
            {
                get
                {
                    int colon = text.IndexOf(':');
                    int slash = text.IndexOf('/');
                    return colon > 0 && (slash < 0 || colon < slash) ? text.Substring(0, colon) : null;
                }
            }

            public override string Authority => parsed == null || string.IsNullOrEmpty(parsed.Authority) ? null : parsed.Authority;

            public override string Host => parsed == null || string.IsNullOrEmpty(parsed.Host) ? null : parsed.Host;

            public override int Port => parsed == null || parsed.IsDefaultPort ? -1 : parsed.Port;

            public override string Path => parsed != null ? System.Uri.UnescapeDataString(parsed.AbsolutePath) : text.Split('?', '#')[0];

            public override string Query => parsed == null || parsed.Query.Length == 0 ? null : System.Uri.UnescapeDataString(parsed.Query.Substring(1));

            public override string Fragment => parsed == null || parsed.Fragment.Length == 0 ? null : System.Uri.UnescapeDataString(parsed.Fragment.Substring(1));

            public override string LastPathSegment
            {
                get
                {
                    var segments = (Path ?? "").Split('/', StringSplitOptions.RemoveEmptyEntries);
                    return segments.Length == 0 ? null : segments[segments.Length - 1];
                }
            }

            public override string GetQueryParameter(string key)
            {
                if (parsed == null || parsed.Query.Length <= 1)
                    return null;
                foreach (var pair in parsed.Query.Substring(1).Split('&'))
                {
                    var eq = pair.IndexOf('=');
                    var k = System.Uri.UnescapeDataString((eq < 0 ? pair : pair.Substring(0, eq)).Replace('+', ' '));
                    if (k == key)
                        return eq < 0 ? "" : System.Uri.UnescapeDataString(pair.Substring(eq + 1).Replace('+', ' '));
                }
                return null;
            }

            public override string ToString() => text;
        }
    }
}
