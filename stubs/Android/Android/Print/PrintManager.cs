// Part of the stand-in for the Android platform API (no registry serves Mono.Android for .NET here).
using System.Collections.Generic;

namespace Android.Print
{
    /// <summary>
    /// The print service. There is no printer dialog: each job is kept in <see cref="Jobs"/>, where the host finds it.
    /// </summary>
    public class PrintManager : Java.Lang.Object
    {
        static readonly List<PrintJob> jobs = new List<PrintJob>();

        internal PrintManager()
        {
        }

        /// <summary>Host hook: the print jobs the app started, oldest first.</summary>
        public static IReadOnlyList<PrintJob> Jobs
        {
            get
            {
                lock (jobs)
                    return jobs.ToArray();
            }
        }

        public PrintJob Print(string printJobName, PrintDocumentAdapter documentAdapter, PrintAttributes attributes)
        {
            var job = new PrintJob(printJobName, documentAdapter, attributes);
            lock (jobs)
                jobs.Add(job);
            return job;
        }
    }
}
