// Part of the stand-in for the Android platform API (no registry serves Mono.Android for .NET here).

namespace Android.Print
{
    /// <summary>A print job handed to the print service.</summary>
    public class PrintJob : Java.Lang.Object
    {
        internal PrintJob(string printJobName, PrintDocumentAdapter document, PrintAttributes attributes)
        {
            Name = printJobName;
            Document = document;
            Attributes = attributes;
        }

        /// <summary>Host hook: the job name.</summary>
        public string Name { get; }

        /// <summary>Host hook: what is printed.</summary>
        public PrintDocumentAdapter Document { get; }

        internal PrintAttributes Attributes { get; }
    }
}
