/*
 * Serializes values to a BinaryWriter and reads them back from a BinaryReader. Read must be given
 * the same type or wrapper that Write was given, because the stream holds no type information
 * other than the tags written for ExtWrapTagged and ExtWrapListPoly items. Strings, numbers,
 * booleans and dates are written directly. Other objects go through WriteExternal and ReadExternal
 * methods found by reflection, and a PrototypeFactory turns tags back into types and is handed
 * down to each ReadExternal.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace NRosa.Core.Util.Externalizable
{
    /// <summary>
    /// Binary serialization of the engine's objects. Strings, numbers, booleans and dates are
    /// written directly; wrappers add type tags (ExtWrapTagged, ExtWrapListPoly) or write
    /// dictionaries (ExtWrapMap); any other object writes itself with its WriteExternal and is
    /// read back through a parameterless constructor and its ReadExternal.
    /// </summary>
    public class ExtUtil
    {
        /// <summary>
        /// Marks a tagged null: Write puts it in place of a type tag and writes no value after it,
        /// and Read returns null when it sees it.
        /// </summary>
        private const string NullTag = "";

        public static string ReadString(BinaryReader r)
        {
            // The boolean flag written by WriteString comes first; when it is false no string
            // follows and null is returned.
            return r.ReadBoolean() ? r.ReadString() : null;
        }

        /// <summary>
        /// A presence flag, then the text; null is allowed.
        /// </summary>
        public static void WriteString(BinaryWriter w, string s)
        {
            w.Write(s != null);
            if (s != null)
            {
                w.Write(s);
            }
        }

        public static object Read(BinaryReader r, Type t)
        {
            // These two overloads each create a fresh PrototypeFactory, but registered types live
            // in a static table, so every factory sees them.
            return Read(r, t, new PrototypeFactory());
        }

        public static object Read(BinaryReader r, object wrapper)
        {
            return Read(r, wrapper, new PrototypeFactory());
        }

        /// <summary>
        /// Reads what Write wrote for the same wrapper (or type).
        /// </summary>
        public static object Read(BinaryReader r, object wrapper, PrototypeFactory pf)
        {
            // A null factory is replaced so that nested ReadExternal calls always receive one.
            pf = pf ?? new PrototypeFactory();
            switch (wrapper)
            {
                case Type t:
                    return ReadOfType(r, t, pf);
                case ExtWrapTagged _:
                {
                    string tag = r.ReadString();
                    // The tag is a full type name; GetClass throws InvalidOperationException when
                    // that name is neither registered nor found by Type.GetType.
                    return tag == NullTag ? null : ReadOfType(r, pf.GetClass(tag), pf);
                }
                case ExtWrapListPoly _:
                {
                    int count = r.ReadInt32();
                    var list = new List<object>(count);
                    for (int i = 0; i < count; i++)
                    {
                        // Each item carries its own tag, so a list written with a string, an int
                        // and a registered object reads back as those three types; the
                        // typeof(object) hint is not consulted.
                        list.Add(Read(r, new ExtWrapTagged(typeof(object)), pf));
                    }
                    return list;
                }
                case ExtWrapMap map:
                {
                    // The dictionary is built by reflection from the wrapper's types, for example
                    // a Dictionary<string, int> for new ExtWrapMap(typeof(string), typeof(int)).
                    var dictionary = (IDictionary)Activator.CreateInstance(typeof(Dictionary<,>).MakeGenericType(map.KeyType, map.ValueType));
                    int count = r.ReadInt32();
                    for (int i = 0; i < count; i++)
                    {
                        object key = ReadOfType(r, map.KeyType, pf);
                        // Write stores keys and values untagged, so they are read with the
                        // declared types; a repeated key overwrites the earlier value.
                        dictionary[key] = ReadOfType(r, map.ValueType, pf);
                    }
                    return dictionary;
                }
                default:
                    throw new ArgumentException("Not a type or wrapper: " + wrapper);
            }
        }

        private static object ReadOfType(BinaryReader r, Type t, PrototypeFactory pf)
        {
            if (t == typeof(string))
            {
                return ReadString(r);
            }
            if (t == typeof(int))
            {
                return r.ReadInt32();
            }
            if (t == typeof(long))
            {
                return r.ReadInt64();
            }
            if (t == typeof(double))
            {
                return r.ReadDouble();
            }
            if (t == typeof(bool))
            {
                return r.ReadBoolean();
            }
            if (t == typeof(DateTime))
            {
                return DateTime.FromBinary(r.ReadInt64());
            }
            // The true argument allows a non-public parameterless constructor; the empty object is
            // then filled by its public ReadExternal(BinaryReader, PrototypeFactory).
            object o = Activator.CreateInstance(t, true);
            MethodInfo read = t.GetMethod("ReadExternal", new[] { typeof(BinaryReader), typeof(PrototypeFactory) });
            if (read == null)
            {
                throw new InvalidOperationException("Type cannot be read: " + t.FullName);
            }
            // An exception thrown inside ReadExternal reaches the caller wrapped in a
            // TargetInvocationException.
            read.Invoke(o, new object[] { r, pf });
            return o;
        }

        /// <summary>
        /// Writes a value, a wrapper or an object with WriteExternal; null is written as a
        /// missing string.
        /// </summary>
        public static void Write(BinaryWriter w, object o)
        {
            switch (o)
            {
                case string _:
                // Null shares the string encoding (a false flag), so it reads back as null only
                // where the reader expects a string.
                case null:
                    WriteString(w, (string)o);
                    break;
                case int i:
                    w.Write(i);
                    break;
                case long l:
                    w.Write(l);
                    break;
                case double d:
                    w.Write(d);
                    break;
                case bool b:
                    w.Write(b);
                    break;
                case DateTime dt:
                    // ToBinary keeps the DateTime Kind, and FromBinary restores it on reading.
                    w.Write(dt.ToBinary());
                    break;
                case ExtWrapTagged tagged:
                    // The tag is the runtime type's name, so a subclass reads back as itself; the
                    // reader needs that type registered or resolvable by name.
                    w.Write(tagged.Value == null ? NullTag : PrototypeFactory.GetTag(tagged.Value.GetType()));
                    if (tagged.Value != null)
                    {
                        Write(w, tagged.Value);
                    }
                    break;
                case ExtWrapListPoly list:
                    // Every item, null included, is wrapped in ExtWrapTagged to match the tagged
                    // reads of the list.
                    w.Write(list.Value.Count);
                    foreach (object item in list.Value)
                    {
                        Write(w, new ExtWrapTagged(item));
                    }
                    break;
                case ExtWrapMap map:
                    w.Write(map.Value.Count);
                    // Each entry is written as key then value, the order in which the map read
                    // consumes them.
                    foreach (DictionaryEntry entry in map.Value)
                    {
                        Write(w, entry.Key);
                        Write(w, entry.Value);
                    }
                    break;
                default:
                {
                    // Only a public WriteExternal that takes exactly one BinaryWriter matches.
                    MethodInfo write = o.GetType().GetMethod("WriteExternal", new[] { typeof(BinaryWriter) });
                    if (write == null)
                    {
                        throw new InvalidOperationException("Type cannot be written: " + o.GetType().FullName);
                    }
                    write.Invoke(o, new object[] { w });
                    break;
                }
            }
        }

        /// <summary>
        /// True when both are null, or have equal items in the same order.
        /// </summary>
        public static bool ArrayEquals(object[] a, object[] b)
        {
            if (a == null || b == null)
            {
                // Two null arrays are equal; a null array never equals a non-null one.
                return a == null && b == null;
            }
            if (a.Length != b.Length)
            {
                return false;
            }
            for (int i = 0; i < a.Length; i++)
            {
                // The static object.Equals handles null items and calls each item's own Equals, so
                // boxed numbers compare by value.
                if (!Equals(a[i], b[i]))
                {
                    return false;
                }
            }
            return true;
        }

        public static string NullIfEmpty(string s)
        {
            // This pairs with EmptyIfNull to convert between the empty and the null form of a
            // missing text.
            return string.IsNullOrEmpty(s) ? null : s;
        }

        public static string EmptyIfNull(string s)
        {
            return s ?? string.Empty;
        }
    }
}
