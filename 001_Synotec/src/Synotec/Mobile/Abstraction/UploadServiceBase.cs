/*
 * Base class for upload services: the constructor initialises FileUploader, and Run calls the
 * subclass's OnRun only when FileUploader is not running and reports pending uploads.
 */
using Synotec.Common;
using Synotec.Mobile.Models;
using Synotec.Mobile.Workers;

namespace Synotec.Mobile.Abstraction
{
    public abstract class UploadServiceBase
    {
        protected UploadServiceBase()
        {
            FileUploader.Initialise();
        }

        // base class enforces upload only runs if not already running
        public void Run()
        {
            if (FileUploader.IsRunning)
                return;

            if (!FileUploader.HasUploads())
                return;

            OnRun();
        }

        /// <summary>
        /// Subclasses do the actual upload work.
        /// </summary>
        protected abstract void OnRun();
    }
}
