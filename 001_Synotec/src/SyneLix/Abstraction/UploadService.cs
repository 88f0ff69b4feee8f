using System;
using System.Threading;
using Synotec.Mobile;
using Synotec.Mobile.Abstraction;
using Synotec.Mobile.Workers;

namespace SyneLix.Abstraction
{
    /// <summary>
    /// Sends the queued file parts in the background, off the caller's thread.
    /// </summary>
    public class UploadService : UploadServiceBase
    {
        // 1 while a run's thread is going, so two quick calls start one thread.
        private int _running;

        protected override void OnRun()
        {
            if (Interlocked.CompareExchange(ref _running, 1, 0) != 0)
                return;
            new Thread(() =>
            {
                try
                {
                    FileUploader.UploadAll();
                }
                catch (Exception e)
                {
                    AppConfig.Logger.Error("UploadService", e);
                }
                finally
                {
                    Interlocked.Exchange(ref _running, 0);
                }
            })
            {
                IsBackground = true,
                Name = nameof(UploadService)
            }.Start();
        }
    }
}
