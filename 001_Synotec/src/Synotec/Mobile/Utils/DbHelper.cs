/*
 * LiteDbWrapper opens a LiteDB file on first use and runs all work on it under a lock object
 * supplied by its creator. DbHelper lazily creates two wrappers, an app database under the user
 * root and a users database under the app root. It uses each field's own lock as that wrapper's
 * lock, so fetching the wrapper and using it are serialised together. ResetConnections disposes
 * and forgets both, so the next access reopens them with whatever paths are current.
 * LiteDbExtensions name each collection after the type's CollectionAttribute, or after the type
 * itself when the attribute is absent or empty.
 */
using System;
using System.IO;
using System.Reflection;
using LiteDB;
using ServiceStack;

namespace Synotec.Mobile.Utils
{
    public class LiteDbWrapper
    {
        /// <summary>
        /// This lock is shared with the owner. Every open, use, release and delete of _db happens
        /// while it is held.
        /// </summary>
        object _syncRoot;
        string _dbPath;
        LiteDatabase _db;

        public string Path => _dbPath;

        public LiteDbWrapper(string path, object syncRoot)
        {
            _syncRoot = syncRoot;
            this._dbPath = path;
        }

        /// <summary>
        /// The database is opened if needed and the action runs inside the lock. The action must
        /// not keep the LiteDatabase afterwards, because Release or Drop may dispose it.
        /// </summary>
        public void Execute(Action<LiteDatabase> action)
        {
            lock (_syncRoot)
            {
                EnsureDb();
                action(_db);
            }
        }

        public T Execute<T>(Func<LiteDatabase, T> func)
        {
            lock (_syncRoot)
            {
                EnsureDb();
                return func(_db);
            }
        }

		/// <summary>
		/// The database is closed first so the file can be deleted, and a failed delete is ignored.
		/// A later Execute reopens a database at the same path.
		/// </summary>
		public void Drop()
		{
			lock (_syncRoot)
			{
				Release();
				try
				{
					AppConfig.FileSystem.FileDelete(_dbPath);
				}
				catch
				{
					// ignore
				}
			}
		}

        public void Release()
        {
            lock (_syncRoot)
            {
                _db?.Dispose();
                _db = null;
            }
        }

        /// <summary>
        /// Execute already holds this lock when it calls here, and C# locks are reentrant, so
        /// taking it again does not block.
        /// </summary>
        void EnsureDb()
        {
            lock (_syncRoot)
            {
                if (_db != null)
                    return;
                // The database is opened in exclusive mode, with upgrade and UTC options set
                // through the connection string.
                _db = new LiteDatabase("Filename=" + _dbPath + ";Upgrade=true;Utc=true;Mode=exclusive");
            }
        }
    }

    public static class DbHelper
    {
        static LiteDbWrapper _app;
        static LiteDbWrapper _users;

        static readonly object _appLock = new object();
        static readonly object _usersLock = new object();

        public static LiteDbWrapper App
        {
            get
            {
                lock (_appLock)
                {
                    // The path is fixed when the wrapper is first created. A later change to
                    // UserRoot has no effect until ResetConnections clears the wrapper.
                    return _app ?? (_app = new LiteDbWrapper(System.IO.Path.Combine(AppConfig.FileSystem.UserRoot, "app.ldb"), _appLock));
                }
            }
        }

        public static LiteDbWrapper Users
        {
            get
            {
                lock (_usersLock)
                {
                    return _users ?? (_users = new LiteDbWrapper(System.IO.Path.Combine(AppConfig.FileSystem.AppRoot, "users.ldb"), _usersLock));
                }
            }
        }

        /// <summary>
        /// Each lock is taken and released in turn, never both at once, so each reset waits for any
        /// work in progress on that database.
        /// </summary>
        public static void ResetConnections()
        {
            lock (_appLock)
            {
                _app?.Release();
                _app = null;
            }
            lock (_usersLock)
            {
                _users?.Release();
                _users = null;
            }
        }
    }

    public static class LiteDbExtensions
    {
        static string Name<T>() where T : new()
        {
            var attr = typeof(T).GetCustomAttribute<CollectionAttribute>();
            // This is true only when the attribute exists and has a non-empty Name. A missing
            // attribute makes the expression null, which the ?? turns into false.
            if (!attr?.Name.IsNullOrEmpty() ?? false)
            {
                return attr.Name;
            }
            return typeof(T).Name;
        }

        public static ILiteCollection<T> Collection<T>(this LiteDatabase db) where T : new()
        {
            return db.GetCollection<T>(Name<T>());
        }

        public static T Get<T>(this LiteDatabase db, object id) where T : new()
        {
            return db.GetCollection<T>(Name<T>()).FindById(new BsonValue(id));
        }
        public static BsonValue Insert<T>(this LiteDatabase db, T record) where T : new()
        {
            return db.GetCollection<T>(Name<T>()).Insert(record);
        }
        public static BsonValue Update<T>(this LiteDatabase db, T record) where T : new()
        {
            return db.GetCollection<T>(Name<T>()).Update(record);
        }
        public static BsonValue Delete<T>(this LiteDatabase db, T record) where T : new()
        {
            var col = db.GetCollection<T>(Name<T>());
            var doc = BsonMapper.Global.ToDocument(record);
            // The record is mapped to a document to find its id. The type's id must map to "_id",
            // or this lookup throws.
            return col.Delete(doc.RawValue["_id"]);
        }

        /// <summary>
        /// Deletes every matching document. The returned BsonValue holds the count that DeleteMany
        /// reports.
        /// </summary>
        public static BsonValue Delete<T>(this LiteDatabase db, System.Linq.Expressions.Expression<Func<T, bool>> predicate) where T : new()
        {
            return db.GetCollection<T>(Name<T>()).DeleteMany(predicate);
        }
        public static BsonValue DropCollection<T>(this LiteDatabase db) where T : new()
        {
            return db.DropCollection(Name<T>());
        }
    }
}
