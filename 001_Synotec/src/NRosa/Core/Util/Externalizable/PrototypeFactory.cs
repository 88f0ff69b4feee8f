using System;
using System.Collections.Generic;

namespace NRosa.Core.Util.Externalizable
{
    /// <summary>
    /// Makes objects back from the type tags of serialized data (ExtWrapTagged, ExtWrapListPoly).
    /// Types are registered once for the whole app (XFormsModule registers the engine's); .NET
    /// types such as System.String are found by name.
    /// </summary>
    public class PrototypeFactory
    {
        private static readonly Dictionary<string, Type> Prototypes = new Dictionary<string, Type>();

        public static void RegisterPrototype(Type type)
        {
            lock (Prototypes)
            {
                Prototypes[GetTag(type)] = type;
            }
        }

        public static string GetTag(Type type)
        {
            return type.FullName;
        }

        public Type GetClass(string tag)
        {
            lock (Prototypes)
            {
                if (Prototypes.TryGetValue(tag, out Type type))
                {
                    return type;
                }
            }
            Type system = Type.GetType(tag);
            if (system == null)
            {
                throw new InvalidOperationException("No prototype registered for '" + tag + "'");
            }
            return system;
        }
    }
}
