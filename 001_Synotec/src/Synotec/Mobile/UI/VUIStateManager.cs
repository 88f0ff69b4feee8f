/*
 * EventThrottler lets an event through only when enough time has passed since the last accepted
 * one, and a static switch turns throttling off everywhere. UIPath records where a visual element
 * sits in the UI tree: its parent, the parent property or list index it came from, and its
 * declared and runtime type names. The three path strings are built lazily on first read by
 * SetString, which draws on ancestors' UIPath strings. IgnoreEvents is inherited from any ancestor
 * whose path was created from a property marked IgnoreEvents.
 */
using System;
using System.Linq;
using System.Reflection;
using Synotec.Common;
using Synotec.Mobile.Pages.FormWidgets;
using Synotec.Mobile.Utils;
using ServiceStack;

namespace Synotec.Mobile.UI
{
	public class EventThrottler
	{
		private const int DEFAULT_THROTTLE_INTERVAL_MS = 500;

		public static bool DisableThrottling { get; set; }

		public bool TryEnter(int intervalMs = DEFAULT_THROTTLE_INTERVAL_MS)
		{
			if (DisableThrottling)
				return true;
			// -1 means no event has been accepted yet. With the 500 ms default, an event 300 ms
			// after the last accepted one is refused and does not restart the window; one at 600
			// ms is accepted.
			var entered = LastEventTicks == -1 || TimeSpan.FromTicks(CoreTime.UtcNow.Ticks - LastEventTicks).TotalMilliseconds > intervalMs;
			if (entered)
				LastEventTicks = CoreTime.UtcNow.Ticks;
			return entered;
		}

		private long LastEventTicks { get; set; } = -1;
	}

    public class UIPath
    {
        const string ROOT = "Page";
        public const string PATH_DELIM = "/";
        #region Properties

        private VVisualElement _element { get; set; }

        private VVisualElement _parentElement { get; set; }

        private string _parentPropName { get; set; }

        private bool _ignoreEvents { get; set; }

        public string PathString
        {
            get
            {
                // Built on first read and cached once non-empty; SetString fills all three path
                // strings together.
                if (_pathString.IsNullOrEmpty())
                    SetString();

                return _pathString;
            }
        }
        private string _pathString;
        private int _index { get; set; } = -1;

        private bool IsIndexedPath => _index > -1;

        public string PathPropertyTypeString
        {
            get
            {
                if (_pathPropertyTypeString.IsNullOrEmpty())
                    SetString();

                return _pathPropertyTypeString;
            }
        }
        private string _pathPropertyTypeString;
        private string _propertyTypeName { get; set; } = string.Empty;

        public string PathInstanceTypeString
        {
            get
            {
                if (_pathInstanceTypeString.IsNullOrEmpty())
                    SetString();

                return _pathInstanceTypeString;
            }
        }
        private string _pathInstanceTypeString;
        private string _instanceTypeName { get; set; } = string.Empty;

        /// <summary>
        /// Determines whether these events should be ignored
        /// </summary>
        public bool IgnoreEvents => _ignoreEvents || Parent?.IgnoreEvents == true;
        
        /// <summary>
        /// The parent's path is reached through the parent element's own UIPath rather than stored
        /// here.
        /// </summary>
        private UIPath Parent => _parentElement?.UIPath;
        
        #endregion

        #region Static Functions

        /// <summary>
        /// A root path has no parent, so SetString gives it the path "Page" and its own type name
        /// for both type strings.
        /// </summary>
        public static UIPath CreateRoot(VVisualElement rootElement)
        {
            var type = rootElement.GetType().GetNameWithGenericArguments();

            return new UIPath
            {
                _element = rootElement,
                _parentElement = null,
                _parentPropName = string.Empty,
                _instanceTypeName = type,
                _propertyTypeName = type
            };
        }

        public static UIPath Create(VVisualElement element, VVisualElement parent, PropertyInfo parentProperty)
        {
            var path = new UIPath
            {
                _element = element,
                _parentElement = parent,
                _parentPropName = parentProperty.Name,
                _instanceTypeName = element.GetType().GetNameWithGenericArguments(),
                _propertyTypeName = parentProperty.PropertyType.GetNameWithGenericArguments()
            };

            // Children see this through IgnoreEvents, which also checks every ancestor path.
            if (parentProperty.IsDefined(typeof(IgnoreEventsAttribute)))
                path._ignoreEvents = true;

            return path;
        }

        public static UIPath CreateIndexed<TParent>(TParent parentElement, int index, VVisualElement child)
            where TParent : VVisualElement
        {
            UIPath path = null;

            if (path == null)
            {
                path = new UIPath
                {
                    _element = child,
                    _parentElement = parentElement,
                    _parentPropName = parentElement.UIPath?._parentPropName,
                    _index = index,
                    _instanceTypeName = child.GetType().GetNameWithGenericArguments(),
                    _propertyTypeName = parentElement.UIPath?._propertyTypeName
                };
            }

            return path;
        }
        #endregion

        public override string ToString()
        {
            // Returns the cached field without building it, so it is null until one of the Path
            // properties has been read.
            return _pathString;
        }

        private void SetString()
        {
            void SetStrings(string path, VVisualElement parent)
            {
                _pathString = path;

                // Without a parent path, the type strings are just this element's names; otherwise
                // they extend the parent's strings with "/".
                if (parent?.UIPath == null)
                {
                    _pathPropertyTypeString = _propertyTypeName;
                    _pathInstanceTypeString = _instanceTypeName;
                }
                else
                {
                    _pathPropertyTypeString = parent.UIPath.PathPropertyTypeString + PATH_DELIM + _propertyTypeName;
                    _pathInstanceTypeString = parent.UIPath.PathInstanceTypeString + PATH_DELIM + _instanceTypeName;
                }
            }

            if (_parentElement?.UIPath == null)
            {
                // An element whose parent has no UIPath, including the root, gets the path "Page".
                SetStrings(ROOT, _parentElement);
                return;
            }

            // A form widget inside a form widget layout is keyed by name directly under the root;
            // a widget named Email gets "Page/~Email", and its type strings continue from the
            // element's Root.
            if (_parentElement is VLayout<FormVWidget> && _element is FormVWidget)
            {
                SetStrings(ROOT + PATH_DELIM + "~" + _element.Name, _element.Root as VVisualElement);
                return;
            }

            // The segment is "/[2]" for a list child at index 2, or "/" plus the parent property
            // name otherwise.
            var path = IsIndexedPath ? $"{PATH_DELIM}[{_index}]" : PATH_DELIM + _parentPropName;
            // A null element or one with an empty name gets the parent path plus the segment; for
            // example, parent "Page/Header" with property Title gives "Page/Header/Title".
            if (_element?.Name.IsNullOrEmpty() != false)
            {
                SetStrings(_parentElement.UIPath.PathString + path, _parentElement);
                return;
            }

            // A named element hangs off the nearest ancestor that exposes it through a property
            // with the same name, giving that ancestor's path plus "/" and the name.
            var parent = FindParentWithName(_element);
            if (parent != null)
            {
                SetStrings(parent.UIPath.PathString + PATH_DELIM + _element.Name, parent);
                return;
            }

            // If no ancestor exposes it by name, the path falls back to the parent-based segment.
            SetStrings(_parentElement.UIPath.PathString + path, _parentElement);
        }

        private VVisualElement FindParentWithName(VVisualElement element, VVisualElement elementToSearch = null)
        {
            // The search starts at the element's direct parent and walks up through Parent links.
            if (elementToSearch == null)
                elementToSearch = element.Parent as VVisualElement;

            if (elementToSearch == null)
                return null;

            // A match needs a public property with the element's name whose current value is this
            // exact instance; this calls each such property's getter.
            if (elementToSearch.GetType().GetProperties().Where(p => p.Name == element.Name && p.GetValue(elementToSearch) == element).Any())
                return elementToSearch;

            var parent = elementToSearch.Parent as VVisualElement;
            if (parent == null)
                return null;

            return FindParentWithName(element, parent);
        }
    }
}
