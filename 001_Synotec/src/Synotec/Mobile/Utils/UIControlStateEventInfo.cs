/*
 * Describes a UI element by its path, together with the path's property and instance types and a
 * list of its properties. Each property is captured as a name and an ObjectInfo holding its value
 * under the declared property type.
 */
using System;
using System.Reflection;
using Synotec.Mobile.UI;
using ServiceStack;
using ServiceStack.Text;

namespace Synotec.Mobile.Utils
{
    public class UIControlStateEventInfo
    {
        public string ElementPath { get; set; }
        public string ElementPathPropertyTypes { get; set; }
        public string ElementPathInstanceTypes { get; set; }
        public PropertyState[] Properties { get; set; }

        public static PropertyState CreateProperty(VElement element, PropertyInfo prop)
        {
            var value = prop.GetValue(element);
            // The value is read by reflection at the moment of capture and stored under the
            // property's declared type, not the value's runtime type.
            var result = new PropertyState { Name = prop.Name, ObjectInfo = new ObjectInfo(prop.PropertyType, value) };
            // Only the DumpElementTreeTest property is marked with this flag; every other property
            // gets false.
            result.ObjectInfo.IsRecusiveFlex = result.Name == nameof(VElement.DumpElementTreeTest);
            return result;
        }
    }

	public class PropertyState
	{
		public string Name { get; set; }
		public ObjectInfo ObjectInfo { get; set; }

		public override string ToString()
		{
			// Formats the property as "Name<Type>: Value".
			return $"{Name}<{ObjectInfo.Type}>: {ObjectInfo.Value}";
		}
	}
}
