/*
 * Base class for download services: the constructor initialises FileDownloader, and Run calls the
 * subclass's OnRun only while FileDownloader is idle and reports pending downloads.
 */
using Synotec.Mobile.Models;
using Synotec.Mobile.Workers;

namespace Synotec.Mobile.Abstraction
{
    public abstract class DownloadServiceBase
    {
        protected DownloadServiceBase()
        {
            FileDownloader.Initialise();
        }

        // base class enforces download only runs if not already running
        public void Run()
        {
            if (FileDownloader.IsRunning)
                return;

            if (!FileDownloader.HasDownloads())
                return;

            OnRun();
        }

        /// <summary>
        /// Subclasses do the actual download work.
        /// </summary>
        protected abstract void OnRun();
    }
}
