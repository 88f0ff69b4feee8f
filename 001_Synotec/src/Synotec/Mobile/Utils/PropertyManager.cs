/*
 * Uses reflection to find the public instance properties of a type that take part in binding,
 * caches them per type, and reads or writes them by name. A property qualifies when its name is
 * IsVisible, IsValid or IsReadOnly, or when BindingUtils.ParseTarget maps it to a target other
 * than None.
 */
using Synotec.Mobile.Utils;
using System.Reflection;

namespace Synotec.Mobile.Utils
{
    public static class PropertyManager
    {
        public const string IS_READONLY = "IsReadOnly";
        public const string IS_VISIBLE = "IsVisible";
        public const string IS_VALID = "IsValid";
		
		static Dictionary<Type, Dictionary<string, PropertyInfo>> _typeMap = new Dictionary<Type, Dictionary<string, PropertyInfo>>();
        public static Dictionary<string, PropertyInfo> GetBindProperties(Type type)
        {
            // The map for a type is built on the first request and reused from the shared static
            // cache after that.
            if(!_typeMap.ContainsKey(type))
            {
                var map = new Dictionary<string, PropertyInfo>();
                var properties = type.GetProperties(BindingFlags.Default | BindingFlags.Public | BindingFlags.Instance);
                foreach (var p in properties)
                {
                    if(p.Name == IS_VISIBLE || p.Name == IS_VALID || p.Name == IS_READONLY || BindingUtils.ParseTarget(p.Name, out _) != BindTarget.None)
                    {
                        map.Add(p.Name, p);
                    }
                }
                _typeMap.Add(type, map);
            }
            return _typeMap[type];
        }
        public static object GetBindPropertyValue(object instance, string propertyName)
        {
            // A name missing from the type's map makes the dictionary indexer throw
            // KeyNotFoundException; SetBindPropertyValue looks names up the same way.
            var propInfo = GetBindProperties(instance.GetType())[propertyName];
            return propInfo.GetValue(instance);
        }

        public static void SetBindPropertyValue(object instance, string propertyName, object value)
        {
            var propInfo = GetBindProperties(instance.GetType())[propertyName];
            propInfo.SetValue(instance, value);
        }
    }
}
