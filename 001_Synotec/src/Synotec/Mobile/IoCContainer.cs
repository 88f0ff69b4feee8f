namespace Synotec.Mobile
{
    /// <summary>
    /// Holds one instance per service type, keyed by the type it was registered as. Registering a
    /// type again replaces the earlier instance, so a restart can register its services anew.
    /// </summary>
    public class IoCContainer
    {
        private readonly Dictionary<Type, object> _instances = new Dictionary<Type, object>();
        private readonly object _lock = new object();

        public void Register<T>(T instance) where T : class
        {
            if (instance == null)
                throw new ArgumentNullException(nameof(instance));

            lock (_lock)
            {
                _instances[typeof(T)] = instance;
            }
        }

        /// <summary>
        /// Looks the instance up by the exact type it was registered as; false and null when that
        /// type has no registration.
        /// </summary>
        public bool TryResolve<T>(out T instance) where T : class
        {
            lock (_lock)
            {
                if (_instances.TryGetValue(typeof(T), out var found))
                {
                    instance = (T)found;
                    return true;
                }
            }

            instance = null;
            return false;
        }
    }
}
