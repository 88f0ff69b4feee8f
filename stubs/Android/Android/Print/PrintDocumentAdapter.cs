// Part of the stand-in for the Android platform API (no registry serves Mono.Android for .NET here).

namespace Android.Print
{
    /// <summary>What a print job prints: here a web page, as its HTML (or its URL when it was loaded by URL).</summary>
    public class PrintDocumentAdapter : Java.Lang.Object
    {
        internal PrintDocumentAdapter(string documentName, string url, string html)
        {
            DocumentName = documentName;
            Url = url;
            Html = html;
        }

        /// <summary>Host hook: the document's name.</summary>
        public string DocumentName { get; }

        /// <summary>Host hook: the page URL.</summary>
        public string Url { get; }

        /// <summary>Host hook: the page HTML (null when the page was loaded by URL and not fetched).</summary>
        public string Html { get; }
    }
}
