using System;
using System.IO;
using System.Linq;
using NRosa.Core.Util.Externalizable;

namespace NRosa.Model.Xform
{
    /// <summary>
    /// Sets up the XForms engine before forms are loaded: registers the engine's serializable
    /// types (those with ReadExternal) with PrototypeFactory so that tagged data can be read back.
    /// Registering again does nothing.
    /// </summary>
    public class XFormsModule
    {
        private static readonly object Sync = new object();
        private static bool _registered;

        public void RegisterModule()
        {
            lock (Sync)
            {
                if (_registered)
                {
                    return;
                }
                Type[] all;
                try
                {
                    all = typeof(XFormsModule).Assembly.GetTypes();
                }
                catch (System.Reflection.ReflectionTypeLoadException e)
                {
                    all = e.Types.Where(t => t != null).ToArray();
                }
                var types = all.Where(t =>
                    !t.IsAbstract &&
                    t.Namespace != null && t.Namespace.StartsWith("NRosa.") &&
                    t.GetConstructor(Type.EmptyTypes) != null &&
                    t.GetMethod("ReadExternal", new[] { typeof(BinaryReader), typeof(PrototypeFactory) }) != null);
                foreach (Type type in types)
                {
                    PrototypeFactory.RegisterPrototype(type);
                }
                _registered = true;
            }
        }
    }
}
