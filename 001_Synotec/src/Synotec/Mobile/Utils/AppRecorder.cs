/*
 * Records a session of app activity into a timestamped folder under the app recording root, then
 * packs that folder into a zip when the session finishes. Each Record method wraps one kind of
 * activity in a typed info object and passes it to AddEvent. AddEvent drops the event while
 * recording is paused and filters user UI events to the current screen. It then serializes the
 * info and queues it with its time and the gap since the previous event. Numbered files share one
 * counter, so the context file, state archives and events files sort in the order they were
 * written. ObjectInfo describes a value by its type and, for tuples, lists, dictionaries and a
 * fixed set of types, by its parts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Synotec.Common;
using Synotec.Common.Utils;
using Synotec.Mobile.UI;
using ServiceStack.Text;

namespace Synotec.Mobile.Utils
{
    /// <summary>
    /// A new recorder starts with recording off. Nothing is queued until Resume runs, or until a
    /// RecordUserLogin that follows ResumeAfterLogin turns IsRecording on.
    /// </summary>
    public class AppRecorder
    {
        /// <summary>
        /// Last device info that was queued as an event. Until one has been recorded it is null,
        /// and later reports are compared with it through their serialized form.
        /// </summary>
        private DeviceInfo lastDeviceInfo;
        /// <summary>
        /// Events in the order they were queued; they stay in memory until SaveEvents or Finish
        /// writes them out.
        /// </summary>
        private Queue<AppEvent> Events { get; set; } = new Queue<AppEvent>();
        /// <summary>
        /// Number of AsSystem calls minus AsUser calls; UI events are typed System while it is
        /// above zero.
        /// </summary>
        private int _systemCount;
        /// <summary>
        /// Time of the last queued event; MinValue means none yet, so the first event gets an
        /// ElapsedMs of 0.
        /// </summary>
        private DateTime lastEventUtcNow = DateTime.MinValue;

        /// <summary>
        /// True until the first RecordUserLogin, which archives the whole app root; later logins
        /// archive only the user root.
        /// </summary>
        private bool IsFirstLogin { get; set; } = true;
        private bool AcceptUserStateCapture { get; set; } = true;

        public AppRecorder(string name)
        {
            var utcNow = CoreTime.UtcNow;
            // Year, then month, day, hour, minute and second each padded to two digits, so the
            // folder name takes the form yyyyMMdd_HHmmss_name in UTC and sorts by start time.
            var datePrefix = $"{utcNow.Year}{utcNow.Month.ToString().PadLeft(2, '0')}{utcNow.Day.ToString().PadLeft(2, '0')}";
            var timePrefix = utcNow.Hour.ToString().PadLeft(2, '0') + utcNow.Minute.ToString().PadLeft(2, '0') + utcNow.Second.ToString().PadLeft(2, '0');
            Name = $"{datePrefix}_{timePrefix}_{name}";
            RecordingPath = Path.Combine(AppConfig.FileSystem.AppRecordingRoot, Name);
            // Both folders are created before anything is written into the recording folder.
            AppConfig.FileSystem.DirectoryCreate(AppConfig.FileSystem.AppRecordingRoot);
            AppConfig.FileSystem.DirectoryCreate(RecordingPath);

            // This takes the first number from NextFilePrefix, so the context file is always
            // 000.appContext.
            SaveAppContext();
        }

        public void RecordUIEvent(UIActionEventInfo info)
        {
            // System while any AsSystem call is still unmatched, otherwise User; only User events
            // go through the screen filter in AddEvent.
            AddEvent(IsSystem ? AppEventType.System : AppEventType.User, info);
        }

        public void RecordNewPresenterEvent(NewPresenterEventInfo info)
        {
            AddEvent(AppEventType.NewPresenter, info);
        }

        public void RecordCurrentPresenterMethodCall(CurrentPresenterMethodCallInfo info)
        {
            AddEvent(AppEventType.CurrentPresenterMethodCall, info);
        }

        public void RecordHotDataCall(HotDataCallInfo info)
        {
            AddEvent(AppEventType.HotDataCall, info);
        }

        public void RecordGeoCapture(GeoCaptureInfo info)
        {
            AddEvent(AppEventType.GeoCapture, info);
        }

        public void RecordControlState(UIControlStateEventInfo info)
        {
            AddEvent(AppEventType.UIControlState, info);
        }
        public void RecordAppState(bool userOnly)
        {
            // Returns before NextFilePrefix is read, so a paused call uses up no file number and
            // writes no archive.
            if (!IsRecording) return;

            var rootPath = userOnly ? AppConfig.FileSystem.UserRoot : AppConfig.FileSystem.AppRoot;
            var filePrefix = userOnly ? "user" : "app";
            // The next number plus appdata or userdata, e.g. 001.appdata right after the context
            // file took 000.
            var fileName = NextFilePrefix + "." + filePrefix + "data";
            var zipFilePath = Path.Combine(RecordingPath, fileName);
            
            if (File.Exists(zipFilePath))
            {
                File.Delete(zipFilePath);
            }

            // Database connections are reset before the root folder is archived into the recording
            // folder. The StateDump event then names that archive and, for user-only dumps, gives
            // the user's id as the folder name.
            DbHelper.ResetConnections();
            AppConfig.FileSystem.DirectoryCreateArchive(rootPath, zipFilePath);
            AddEvent(AppEventType.StateDump, new StateDumpEventInfo { UserOnly = userOnly, FileName = fileName, UserFolderName = userOnly ? AppConfig.User.Id.ToString() : string.Empty });
        }

        public void RecordUserLogin()
        {
            // After ResumeAfterLogin, this login turns recording back on before the state dump, so
            // both the dump and the login event are queued.
            if (WaitForLogin)
            {
                Resume();
            }

            // This must run before IsFirstLogin is cleared: the first login archives the app root,
            // every later one only the user root.
            RecordAppState(!IsFirstLogin);
            IsFirstLogin = false;

            var info = new UserLoginInfo
                       {
                           ServiceURL = AppConfig.GetProdAPIUrl(),
                           ProviderId = AppConfig.Provider.Id,
                           ProviderName = AppConfig.Provider.Name,
                           UserId = AppConfig.User.Id,
                           UserEmail = AppConfig.User.EmailAddress,
                           UserFirstname = AppConfig.User.FirstName,
                           UserLastname = AppConfig.User.LastName,
                           DeviceId = AppConfig.DeviceInfo.GetDeviceId().ToString()
                       };

            AddEvent(AppEventType.UserLogin, info);
        }

        public void RecordDeviceInfo(bool force = false)
        {
            var deviceInfo = new DeviceInfo(AppConfig.DeviceInfo.ScreenWidth, 
                                            AppConfig.DeviceInfo.ScreenHeight,
                                            AppConfig.DeviceInfo.ScreenInsets,
                                            AppConfig.DeviceInfo.IsTablet,
                                            AppConfig.DeviceInfo.IsLandscape,
                                            AppConfig.DeviceInfo.MouseOnly,
                                            AppConfig.DeviceInfo.VerticalScrollBarWidth,
                                            AppConfig.DeviceInfo.HorizontalScrollBarHeight);
            // The comparison uses serialized JSON, so a new instance with equal values is not a
            // change; force queues the event even when nothing changed.
            if (force || JsonSerializer.SerializeToString(deviceInfo) != JsonSerializer.SerializeToString(lastDeviceInfo))
            {
                AddEvent(AppEventType.DeviceInfo, deviceInfo);
                lastDeviceInfo = deviceInfo;
            }
        }

        public void SaveEvents()
        {
            // Writes the whole queue under a new number without clearing it, so repeated saves
            // leave several events files, each holding every event queued so far.
            var eventsStr = TypeSerializer.SerializeToString(Events);
            var filePath = Path.Combine(RecordingPath, NextFilePrefix + ".events");
            AppConfig.FileSystem.FileWriteText(filePath, eventsStr);
        }

        public void SaveAppContext()
        {
            // AppContext reads the local time zone id when it is constructed, so the file holds
            // the zone in effect at the time of saving.
            var infoStr = TypeSerializer.SerializeToString(new AppContext());
            var filePath = Path.Combine(RecordingPath, NextFilePrefix + ".appContext");
            AppConfig.FileSystem.FileWriteText(filePath, infoStr);
        }

        /// <summary>
        /// Pauses recording and marks it to resume on the next RecordUserLogin; with logout true it
        /// also logs the user out through navigation.
        /// </summary>
        public void ResumeAfterLogin(bool logout = true)
        {
            WaitForLogin = true;
            Pause();
            if (logout)
            {
                AppConfig.Navigation.LogOut(null, true);
            }
        }

        public void Pause()
        {
            IsRecording = false;
        }

        public void Resume()
        {
            IsRecording = true;
        }

        public void Finish()
        {
            // Events are written first so that the events file ends up inside the archive. The
            // folder is then zipped beside itself as RecordingPath.zip and deleted, and the queue
            // is emptied.
            SaveEvents();
            AppConfig.FileSystem.DirectoryCreateArchive(RecordingPath, RecordingPath + ".zip");
            AppConfig.FileSystem.DirectoryDelete(RecordingPath);
            Events.Clear();
        }

        private bool IsSystem => _systemCount > 0;

        /// <summary>
        /// Calls nest: AsSystem twice then AsUser once leaves the count at 1, so UI events are
        /// still System; each AsSystem needs a matching AsUser.
        /// </summary>
        public void AsSystem()
        {
            _systemCount++;
        }

        public void AsUser()
        {
            _systemCount--;
        }

        private bool IsRecording { get; set; }
        private bool WaitForLogin { get; set; }
        private string Name { get; set; }
        private string RecordingPath { get; set; }

        private void AddEvent(AppEventType type, object info)
        {
            // Every Record method passes through here, so pausing stops every kind of event.
            if (!IsRecording) return;

            // A User event is kept only when the text of PathPropertyTypes before its first '/'
            // equals the type name of the current presenter or of the current VView; a path
            // starting with another page's type is dropped.
            if (type == AppEventType.User)
            {
                var aei = info as UIActionEventInfo;
                if (aei?.PathPropertyTypes.Split('/')?[0] != AppConfig.Navigation.CurrentPresenter?.GetType().Name &&
                    aei?.PathPropertyTypes.Split('/')?[0] != AppConfig.Navigation.CurrentVView?.GetType().Name)
                {
                    return;
                }
            }

            var utcNow = CoreTime.UtcNow;
            // Gap in milliseconds since the previous queued event; dropped events do not move
            // lastEventUtcNow. Example: events queued at 10:00:00.000 and 10:00:01.250 give 1250.
            var elapsedMs = lastEventUtcNow.IsEqualToTheSecond(DateTime.MinValue) ? 0 : (long)(utcNow - lastEventUtcNow).TotalMilliseconds;
            // Info is stored as a serialized string so that events of every info type fit in one
            // queue; TimeStamp is in UTC ticks.
            Events.Enqueue(new AppEvent
            {
                Type = type,
                Info = TypeSerializer.SerializeToString(info),
                TimeStamp = utcNow.Ticks,
                ElapsedMs = elapsedMs
            });
            lastEventUtcNow = utcNow;
        }

        private int FileCount { get; set; }
        /// <summary>
        /// Each read increments FileCount, so every file gets the next number: 000, 001, 002 and so
        /// on, padded to three digits; 1000 stays four digits.
        /// </summary>
        private string NextFilePrefix => FileCount++.ToString().PadLeft(3, '0');
    }

    public class AppContext
    {
        /// <summary>
        /// Set from the local time zone when the object is created.
        /// </summary>
        public string TimeZoneInfoId { get; set; } = TimeZoneInfo.Local.Id;
    }

    public class AppEvent
    {
        public AppEventType Type { get; set; }
        /// <summary>
        /// Serialized form of the info object; GetInfo turns it back into an object.
        /// </summary>
        public string Info { get; set; }
        public long TimeStamp { get; set; }
        public long ElapsedMs { get; set; }

        public override string ToString()
        {
            return $"{Type}: {Info}";
        }

        private object _info;

        public TEventInfo GetInfo<TEventInfo>() where TEventInfo : class
        {
            // Deserializes once and caches the result. Later calls return the cached object cast
            // with as, so asking for a type other than the first one gives null unless the cached
            // object is of that type.
            return (_info ?? (_info = TypeSerializer.DeserializeFromString<TEventInfo>(Info))) as TEventInfo;
        }
    }

    public class UIActionEventInfo
    {
        public string Path { get; set; }
        public string PathPropertyTypes { get; set; }
        public string PathInstanceTypes { get; set; }
        public string Action { get; set; }
        public string Comment { get; set; }
        public ObjectInfo[] ActionParameters { get; set; }
    }

    public class ObjectInfo
    {
        public string Type { get; set; }
        public string Value { get; set; }
        public bool? IsEnum { get; set; }
        public bool? IsNull { get; set; }
        public bool? IsTuple { get; set; }
        public bool? IsGenericList { get; set; }
        public bool? IsDictionary { get; set; }
        public bool? IsComplexObject { get; set; }
        public bool? IsRecusiveFlex { get; set; }
        public ObjectInfo[] TypedItems { get; set; }
        public PropertyState[] TypedProperties { get; set; }
        public string SerializeTag { get; set; }

        /// <summary>
        /// Type holds the name of the declared parameter type. A null value sets IsNull and leaves
        /// Value unset, and any flag that does not apply stays null rather than false.
        /// </summary>
        public ObjectInfo(Type parameterType, object value)
        {
            Type = RecorderUtils.GetNameWithGenericArguments(parameterType);
            if (value == null)
            {
                IsNull = true;
            }
            else
            {
                Value = TypeSerializer.SerializeToString(value);
            }

            if (parameterType.IsEnum)
            {
                IsEnum = true;
            }

            // A DateTime keeps its Kind (Utc, Local or Unspecified) in SerializeTag alongside the
            // serialized value.
            if (value is DateTime time)
            {
                SerializeTag = time.Kind.ToString();
            }

            // At most one structural breakdown applies, checked in this order; each helper returns
            // null for a null value, so TypedItems or TypedProperties are then null.
            if (IsTupleType(parameterType))
            {
                IsTuple = true;
                TypedItems = GetTupleItems(parameterType, value);
            }
            else if (IsGenericListType(parameterType))
            {
                IsGenericList = true;
                TypedItems = GetGenericListItems(parameterType, value);
            }
            else if (IsDictionaryType(parameterType))
            {
                IsDictionary = true;
                TypedItems = GetDictionaryItems(parameterType, value);
            }
            else if (IsComplexObjectType(parameterType))
            {
                IsComplexObject = true;
                TypedProperties = GetComplexObjectProperties(parameterType, value);
            }
        }

        private static ObjectInfo[] GetTupleItems(Type type, object value)
        {
            if (value == null || !IsTupleType(type)) return null;

            var items = new List<ObjectInfo>();
            var genericArguments = type.GenericTypeArguments;
            // Reads Item1, Item2 and so on through reflection, giving each item its declared
            // generic argument as its type, and stops at the first missing ItemN property.
            for (var i = 0; i < type.GenericTypeArguments.Length; i++)
            {
                var itemProperty = type.GetProperty($"Item{i + 1}");
                if (itemProperty == null) break;

                items.Add(new ObjectInfo(genericArguments[i], itemProperty.GetValue(value)));
            }

            return items.ToArray();
        }

        private static ObjectInfo[] GetGenericListItems(Type type, object value)
        {
            if (value == null || !IsGenericListType(type)) return null;

            var items = new List<ObjectInfo>();
            foreach (var item in value as System.Collections.IEnumerable)
            {
                // Items use their runtime type; a null element uses the list's element type.
                items.Add(new ObjectInfo(item?.GetType() ?? type.GenericTypeArguments[0], item));
            }

            return items.ToArray();
        }

        private static ObjectInfo[] GetDictionaryItems(Type type, object value)
        {
            if (value == null || !IsDictionaryType(type)) return null;

            var keysProperty = type.GetProperty("Keys");
            var valuesProperty = type.GetProperty("Values");
            if (keysProperty == null || valuesProperty == null) return null;

            if (!(keysProperty.GetValue(value) is System.Collections.IEnumerable keys) || !(valuesProperty.GetValue(value) is System.Collections.IEnumerable values)) return null;

            // Keys and values are copied into a List<TKey> and a List<TValue>, so each becomes a
            // list-typed ObjectInfo broken down item by item. Both enumerations follow the
            // dictionary's order, so the i-th key pairs with the i-th value.
            var keysType = typeof(List<>).MakeGenericType(type.GenericTypeArguments[0]);
            var keysList = Activator.CreateInstance(keysType) as System.Collections.IList;
            foreach (var key in keys)
            {
                keysList.Add(key);
            }

            var valuesType = typeof(List<>).MakeGenericType(type.GenericTypeArguments[1]);
            var valuesList = Activator.CreateInstance(valuesType) as System.Collections.IList;
            foreach (var val in values)
            {
                valuesList.Add(val);
            }

            // Always two entries: the keys first, then the values.
            return new[]
                   {
                       new ObjectInfo(keysType, keysList),
                       new ObjectInfo(valuesType, valuesList)
                   };
        }
        
        private static PropertyState[] GetComplexObjectProperties(Type type, object value)
        {
            if (value == null || !IsComplexObjectType(type)) return null;

            var states = new List<PropertyState>();
            // Each property becomes a PropertyState whose ObjectInfo uses the property's declared
            // type, so nested tuples, lists, dictionaries and listed types are broken down in
            // turn.
            foreach (var prop in VPropertyManager.GetNonDelegateProperties(value))
            {
                var state = new PropertyState
                            {
                                Name = prop.Name,
                                ObjectInfo = new ObjectInfo(prop.PropertyType, prop.GetValue(value))
                            };
                states.Add(state);
            }

            return states.ToArray();
        }

        private static bool IsTupleType(Type type)
        {
            if (type == null) throw new ArgumentNullException(nameof(type));
            if (type == typeof(Tuple)) return true;
            if (!type.IsGenericType) return false;

            var genericType = type.GetGenericTypeDefinition();
            return genericType == typeof(Tuple<>)
                   || genericType == typeof(Tuple<,>)
                   || genericType == typeof(Tuple<,,>)
                   || genericType == typeof(Tuple<,,,>)
                   || genericType == typeof(Tuple<,,,,>)
                   || genericType == typeof(Tuple<,,,,,>)
                   || genericType == typeof(Tuple<,,,,,,>)
                   || genericType == typeof(Tuple<,,,,,,,>)
                   || genericType == typeof(Tuple<,,,,,,,>);
        }

        private static bool IsGenericListType(Type type)
        {
            return type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>);
        }

        private static bool IsDictionaryType(Type type)
        {
            return type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Dictionary<,>);
        }

        private static bool IsComplexObjectType(Type type)
        {
            // Only these types are broken into properties; other objects are described only by
            // their serialized Value.
            return type.In(typeof(GalleryImageData), 
                           typeof(GeoPoint), 
                           typeof(GeoPosition), 
                           typeof (MapSelectionChangedArgs), 
                           typeof (MapRegion), 
                           typeof (CornerRadius), 
                           typeof (GradientPoint), 
                           typeof (FlexSpacing));
        }
    }

    public class NewPresenterEventInfo
    {
        public string Type { get; set; }
        public string VPageType { get; set; }
        public string Title { get; set; }
        /// <summary>
        /// Falls back to the type name alone when Title has no value.
        /// </summary>
        public string DisplayName => Title.HasValue() ? $"{Type} - {Title}" : Type;

        public NewPresenterEventInfo(Presenters.IPagePresenter pr)
        {
            Type = RecorderUtils.GetNameWithGenericArguments(pr.GetType());
            VPageType = RecorderUtils.GetNameWithGenericArguments(pr.VPage.GetType());
            Title = pr.Title;
        }
    }
}
