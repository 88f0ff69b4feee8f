/*
 * Records device-side events such as crashes, debug and error logs, document reads and failed
 * transfers in the user LiteDB database, and reads or prunes them. Static helpers build an event
 * with its type, UTC time and payload, then call Create. Create stamps app, user, provider, OS and
 * location details and inserts the event. Unless the signed-in user logs at ToMemory or above, the
 * collection is then trimmed to its newest 500 entries. GetEvents returns events oldest first, and
 * the delete methods remove a given batch, everything before a cutoff, or the whole collection.
 */
using LiteDB;
using Synotec.Common;
using Synotec.Common.ServiceModel.Mobile;
using Synotec.Common.Utils;
using Synotec.Mobile.Utils;

namespace Synotec.Mobile.Models;

public class DeviceEvent
{
  [BsonId]
  public int Id { get; set; }
  public int ProviderId { get; set; }
  public DateTime EventDate { get; set; }
  public DeviceEventType EventType { get; set; }
  public Guid RelatedId { get; set; }
  public string EventData { get; set; }
  public DeviceOS OS { get; set; }
  public string OSVersion { get; set; }
  public string Hardware { get; set; }
  public int UserId { get; set; }
  public Guid DeviceId { get; set; }
  public string AppVersion { get; set; }
  public string AppCode { get; set; }
  public string UserFirstName { get; set; }
  public string UserLastName { get; set; }
  public string UserEmail { get; set; }
  public string UserLoginId { get; set; }
  public double Latitude { get; set; }
  public double Longitude { get; set; }

  public static List<DeviceEvent> GetEvents()
  {
    var events = new List<DeviceEvent>();
    DbHelper.Users.Execute((conn) => 
    {
      // Sorted by EventDate ascending in memory, so the list comes back oldest first.
      events.AddRange(conn.Collection<DeviceEvent>().FindAll().OrderBy(p => p.EventDate)); // ignore the app filter
    });
    return events;
  }

  /// <summary>
  /// Cache event details to the database. Users the current AppUser, or a provided one.
  /// </summary>
  public void Create(AppUser userOverride = null)
  {
    AppVersion = AppConfig.AppVersion;
    AppCode = "APPRAZR";

    // An explicit user wins over the signed-in one; when both are null the user fields keep their
    // defaults.
    var user = userOverride ?? AppConfig.User;
    if (user != null)
    {
      DeviceId = user.DeviceIdPlain;
      UserFirstName = user.FirstName;
      UserLastName = user.LastName;
      UserEmail = user.EmailAddress;
      UserLoginId = user.LoginId;
      UserId = user.Id;
    }

    if (AppConfig.Provider != null)
      ProviderId = AppConfig.Provider.Id;

    if (AppConfig.DeviceInfo != null)
    {
      OS = AppConfig.DeviceInfo.OS;
      OSVersion = AppConfig.DeviceInfo.OSVersion;

      // Location is only read when device info exists, so an event recorded without it keeps 0 for
      // both coordinates.
      if (AppConfig.Geo.LastPosition != null)
      {
        Latitude = AppConfig.Geo.LastPosition.Latitude;
        Longitude = AppConfig.Geo.LastPosition.Longitude;
      }
    }

    DbHelper.Users.Execute((conn) =>
    {
      conn.Insert(this);

      // Trimming checks the signed-in AppConfig.User's log level, not the userOverride passed in.
      var maxHistoryAmount = 500;
      // delete down to a max size from the oldest entries (ignore the app filter)
      // unless the user is configured for diagnostic logging
      if (conn.Collection<DeviceEvent>().Count() < maxHistoryAmount || AppConfig.User?.LogLevel >= LogLevel.ToMemory)
        return;

      // Query.All with Query.Descending walks the _id index newest first, and int ids grow on each
      // insert. Skipping 500 therefore leaves only the oldest entries to delete, so with 503
      // events three are removed.
      foreach (var discard in conn.Collection<DeviceEvent>().Find(Query.All(Query.Descending), skip: maxHistoryAmount, int.MaxValue))
        conn.Collection<DeviceEvent>().Delete(discard.Id);
    });
  }

  public static void ReadDoc(DocDefinition defn)
  {
    var evt = new DeviceEvent()
    {
      EventDate = CoreTime.UtcNow,
      EventType = DeviceEventType.ReadDoc,
      RelatedId = defn.Id
    };
    evt.Create();
  }

  public static void AppCrash(string crashLog)
  {
    var evt = new DeviceEvent()
    {
      EventDate = CoreTime.UtcNow,
      EventType = DeviceEventType.AppCrash,
      EventData = crashLog
    };
    evt.Create();
  }

  public static void DebugLog(string debugLog, AppUser userOverride = null)
  {
    var evt = new DeviceEvent()
    {
      EventDate = CoreTime.UtcNow,
      EventType = DeviceEventType.DebugLog,
      EventData = debugLog
    };
    evt.Create(userOverride);
  }

  public static void ErrorLog(string errorLog, AppUser userOverride = null)
  {
    var evt = new DeviceEvent()
    {
      EventDate = CoreTime.UtcNow,
      EventType = DeviceEventType.ErrorLog,
      EventData = errorLog
    };
    evt.Create(userOverride);
  }

  public static void TransferFailed(Transfer task, Exception ex)
  {
    // Logging is skipped only when a user is signed in with LogLevel 0 or below; with no user the
    // failure is still recorded.
    if (AppConfig.User != null && AppConfig.User.LogLevel <= 0)
      return; // do not log

    var exString = ex.ToLogString();
    // EventData holds three lines: the transfer type, the exception's log string, then
    // "url|filePath" with missing parts left empty.
    var evtData = task.TransferType.ToString() + "\n" + exString + $"\n{task.Url ?? string.Empty}|{task.FilePath ?? string.Empty}";
    var evt = new DeviceEvent()
    {
      EventDate = CoreTime.UtcNow,
      EventType = DeviceEventType.TransferFailed,
      RelatedId = task.TypeId,
      EventData = evtData
    };
    evt.Create();
  }

  public static void DeleteCollection(List<DeviceEvent> events)
  {
    try
    {
      // Returns early when HasValues reports no items, so no database call is made.
      if (!events.HasValues())
        return;

      var ids = events.Select(e => e.Id).ToList();
      // The count returned by DeleteMany is discarded.
      DbHelper.Users.Execute<int>((conn) =>
      {
        // delete returns the number of rows affected
        return conn.Collection<DeviceEvent>().DeleteMany(e => ids.Contains(e.Id)); // ignore the app filter
      });
    }
    catch (Exception ex)
    {
      // Failures are logged without forcing an upload and are not rethrown.
      AppConfig.Logger.Error(ex, alwaysUploadError: false, location: "DeleteCollection");
    }
  }

  public static void DeleteOlderThanDays(int days)
  {
    try
    {
      // The cutoff is now minus the given days in UTC; with 30, every event dated before 30 days
      // ago is removed.
      var oldest = CoreTime.UtcNow.AddDays(-1 * days);
      DbHelper.Users.Execute((conn) =>
      {
        // delete returns the number of rows affected
        conn.Collection<DeviceEvent>().DeleteMany(e => e.EventDate < oldest); // ignore the app filter
      });
    }
    catch (Exception ex)
    {
      AppConfig.Logger.Error(ex, alwaysUploadError: false, location: "DeleteOlderThanDays");
    }
  }

  public static void DeleteAll()
  {
    DbHelper.Users.Execute((conn) =>
    {
      // Drops the whole collection rather than deleting rows; unlike the other delete methods,
      // errors here reach the caller.
      conn.DropCollection<DeviceEvent>(); // ignore the app filter
    });
  }
}
