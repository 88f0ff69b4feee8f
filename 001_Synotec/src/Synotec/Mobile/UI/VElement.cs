using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using Synotec.Mobile.Utils;

namespace Synotec.Mobile.UI
{
    /// <summary>
    /// Platform-free half of every element: its name and recorder path, the attach state, and the
    /// hooks through which property changes and method calls reach the native view. Pushing a
    /// property means QueueNativeSet, which the platform element either batches or applies at once
    /// through SetNativeProperty.
    /// </summary>
    public abstract class VElement : VirtualUI
    {
        /// <summary>
        /// Passed to RecordUIEvent when the recorded action takes no argument.
        /// </summary>
        public static readonly object NO_PARAM = new object();

        /// <summary>
        /// False until UpdateUI has pushed every property once since the last attach; while false,
        /// the next UpdateUI pushes all properties instead of only the changed ones.
        /// </summary>
        protected bool _hasAttachedAllProps;

        /// <summary>
        /// The value of each property as last pushed by UpdateUI.
        /// </summary>
        private Dictionary<string, object> _pushedValues;

        public string Name { get; set; }

        [IgnoreDataMember]
        [IgnoreState]
        public UIPath UIPath { get; set; }

        [IgnoreState]
        public bool IsAttached { get; protected set; }

        /// <summary>
        /// Set by a root while it tears down, so its descendants stop calling the native side.
        /// </summary>
        [IgnoreState]
        public bool IsDetaching { get; protected set; }

        /// <summary>
        /// True when native work must go through the batcher rather than run on the caller.
        /// </summary>
        protected virtual bool BatchNativeCalls => false;

        /// <summary>
        /// True when native work must be dropped, e.g. while there is no native view.
        /// </summary>
        protected virtual bool IgnoreNativeCalls => false;

        /// <summary>
        /// The element tree below this element as test output, one element per line.
        /// </summary>
        public abstract string DumpElementTreeTest { get; }

        /// <summary>
        /// Pushes properties to the native view: all of them after an attach or when
        /// updateAllProps is set, otherwise only those whose value (including values computed by
        /// the *Fn delegates) differs from the last push. Returns false while not attached.
        /// </summary>
        public virtual bool UpdateUI(bool updateAllProps = false)
        {
            if (!IsAttached)
                return false;

            var pushAll = updateAllProps || !_hasAttachedAllProps;
            var pushed = _pushedValues ??= new Dictionary<string, object>();

            foreach (var property in VPropertyManager.GetNonDelegateProperties(this))
            {
                object value;
                try
                {
                    value = property.GetValue(this);
                }
                catch (Exception)
                {
                    // A getter that cannot answer now has nothing to push.
                    continue;
                }

                if (!pushAll && pushed.TryGetValue(property.Name, out var last) && Equals(last, value))
                    continue;

                pushed[property.Name] = value;
                QueueNativeSet(property.Name);
            }

            _hasAttachedAllProps = true;
            return true;
        }

        protected virtual void QueueNativeSet(string propName)
        {
            SetNativeProperty(propName);
        }

        /// <summary>
        /// Applies one property to the native view. Returns true when the property is dealt with,
        /// which here means native calls are being ignored; derived elements handle the names they
        /// know after this returns false.
        /// </summary>
        public virtual bool SetNativeProperty([CallerMemberName] string propertyName = "")
        {
            return IgnoreNativeCalls;
        }

        /// <summary>
        /// Runs a queued native method by name. Returns true when handled; the base handles none.
        /// </summary>
        public virtual bool InvokeNative(object[] parameters, string methodName)
        {
            return false;
        }

        /// <summary>
        /// Records a user action on this element with the recorder, if one is running and the
        /// element has a path that reports events. NO_PARAM records the action with no argument.
        /// </summary>
        protected void RecordUIEvent<TValue>(TValue value, Func<string> detail = null, [CallerMemberName] string action = "")
        {
            var parameters = ReferenceEquals(value, NO_PARAM)
                ? Array.Empty<ObjectInfo>()
                : new[] { new ObjectInfo(typeof(TValue), value) };

            Record(parameters, detail, action);
        }

        protected void RecordUIEvent(Func<string> detail = null, [CallerMemberName] string action = "")
        {
            Record(Array.Empty<ObjectInfo>(), detail, action);
        }

        private void Record(ObjectInfo[] parameters, Func<string> detail, string action)
        {
            var recorder = AppConfig.Recorder;
            var path = UIPath;
            if (recorder == null || path == null || path.IgnoreEvents)
                return;

            recorder.RecordUIEvent(new UIActionEventInfo
            {
                Path = path.PathString,
                PathPropertyTypes = path.PathPropertyTypeString,
                PathInstanceTypes = path.PathInstanceTypeString,
                Action = action,
                Comment = detail?.Invoke(),
                ActionParameters = parameters
            });
        }

        /// <summary>
        /// Tears the element down (OnDetach), marks it detached and then gives the native side the
        /// Detach call, which a page uses to release its host.
        /// </summary>
        public void Detach()
        {
            OnDetach();
            IsAttached = false;
            InvokeNative(null, nameof(Detach));
        }

        /// <summary>
        /// The next attach starts without a native view's state, so every property is pushed again.
        /// </summary>
        public virtual void OnDetach()
        {
            _hasAttachedAllProps = false;
            _pushedValues = null;
        }

        public override void Dispose()
        {
            _pushedValues = null;
            UIPath = null;
            base.Dispose();
        }
    }
}
