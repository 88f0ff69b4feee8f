// Part of the stand-in for the Android platform API (no registry serves Mono.Android for .NET here).
using System;
using System.Collections.Generic;

namespace Java.Interop
{
    /// <summary>
    /// Member access of a bound Java class. Without a JVM, fields are kept per peer in a dictionary and
    /// method invocations do nothing but return defaults.
    /// </summary>
    public class JniPeerMembers
    {
        public JniPeerMembers(string jniPeerTypeName, Type managedPeerType)
        {
            JniPeerType = new JniType(jniPeerTypeName);
            ManagedPeerType = managedPeerType;
            InstanceFields = new JniInstanceFields();
            InstanceMethods = new JniInstanceMethods();
        }

        public JniType JniPeerType { get; }

        public Type ManagedPeerType { get; }

        public JniInstanceFields InstanceFields { get; }

        public JniInstanceMethods InstanceMethods { get; }

        /// <summary>Instance fields, stored per peer.</summary>
        public sealed class JniInstanceFields
        {
            readonly Dictionary<(IJavaPeerable, string), object> values = new Dictionary<(IJavaPeerable, string), object>();

            public int GetInt32Value(string encodedMember, IJavaPeerable self)
            {
                lock (values)
                    return values.TryGetValue((self, encodedMember), out var v) ? (int)v : 0;
            }

            public void SetValue(string encodedMember, IJavaPeerable self, int value)
            {
                lock (values)
                    values[(self, encodedMember)] = value;
            }
        }

        /// <summary>Instance methods: no JVM to call, so they return defaults.</summary>
        public sealed class JniInstanceMethods
        {
            public unsafe JniObjectReference StartCreateInstance(string constructorSignature, Type declaringType, JniArgumentValue* parameters)
            {
                return default;
            }

            public unsafe void FinishCreateInstance(string constructorSignature, IJavaPeerable self, JniArgumentValue* parameters)
            {
            }

            public unsafe void InvokeVirtualVoidMethod(string encodedMember, IJavaPeerable self, JniArgumentValue* parameters)
            {
            }

            public unsafe bool InvokeVirtualBooleanMethod(string encodedMember, IJavaPeerable self, JniArgumentValue* parameters)
            {
                return false;
            }

            public unsafe JniObjectReference InvokeVirtualObjectMethod(string encodedMember, IJavaPeerable self, JniArgumentValue* parameters)
            {
                return default;
            }
        }
    }
}
