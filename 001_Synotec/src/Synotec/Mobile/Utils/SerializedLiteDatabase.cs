using LiteDB;
using System;
using System.Threading;
using Synotec.Mobile.Models;

namespace Synotec.Mobile.Utils;

/// <summary>
/// Custom LiteDatabase class whose access is serialized through a mutex
/// </summary>
public class SerializedLiteDatabase : LiteDatabase, IDisposable
{
    int _mutexAcquired = 0;
    private Mutex _mut = new Mutex();
    private string _lastMutOwner = string.Empty;
    /// <summary>
    /// Mode=exclusive keeps the file open for this instance only, so the mutex below is what orders
    /// callers within the process.
    /// </summary>
    public SerializedLiteDatabase(string dbPath) : base($"Filename={dbPath};Upgrade=true;Utc=true;Mode=exclusive")
    {
    }

    public void WaitUntilSafe()
    {

        var acquired = false;
        try
        {
            acquired = _mut.WaitOne();
        }
        catch (AbandonedMutexException amex)
        {
            // WaitOne throws when the previous owner's thread ended without releasing, yet this
            // thread now owns the mutex, so it counts as acquired.
            acquired = true;
            // The abandoned holder's count is dropped so the increment below leaves exactly one
            // hold for this thread.
            _mutexAcquired = 0;
            AppConfig.Logger.Error("Mutex Abandoned - Last known owner: '" + _lastMutOwner + "' \n\nException:\n", amex); 
        }
        
        // NOTE: We cannot allow the database to be accessed by more than one client at 
        // a time even though the database was opened with Mode=Exclusive;
        // Without this mutex, the database will randomly throw an exception (like a 'FileNotFoundException') even though everything is working as expected on the production Linux Server.    
        // This is regardless of whether we WaitOne() or block with an infinite loop.
        // If we do not use this approach, conflicts will arise even when running with this solution all by itself (Do not need to use Xamarin or iOS)       
        // It is unknown why this randomly occurs, but since it works fine with the Mutex/Lock(none) approach, we leave it as is.  
        if (acquired)
        {
            _mutexAcquired++;
            _lastMutOwner = System.Environment.StackTrace;
        }
    }


    /// <summary>
    /// Releases one hold per call, so each WaitUntilSafe needs one Dispose from the same thread.
    /// </summary>
    public new void Dispose()
    {
        if (_mutexAcquired > 0)
        {
            _mut.ReleaseMutex();           
            _mutexAcquired--;
        }
    }

    /// <summary>
    /// Closes the database and mutex; any holds still counted are discarded rather than released.
    /// </summary>
    public void Destroy()
    {
        base.Dispose();
        _mut.Close();
        _mutexAcquired = 0;
    }

}
