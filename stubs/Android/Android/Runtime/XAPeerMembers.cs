// Part of the stand-in for the Android platform API (no registry serves Mono.Android for .NET here).
using System;
using Java.Interop;

namespace Android.Runtime
{
    /// <summary>Peer members of a Xamarin.Android binding.</summary>
    public class XAPeerMembers : JniPeerMembers
    {
        public XAPeerMembers(string jniPeerTypeName, Type managedPeerType) : base(jniPeerTypeName, managedPeerType)
        {
        }
    }
}
