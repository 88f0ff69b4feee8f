// Part of the stand-in for the Android platform API (no registry serves Mono.Android for .NET here).

namespace Java.Interop
{
    /// <summary>A Java class seen through JNI; no JVM here, so its reference is empty.</summary>
    public class JniType
    {
        public JniType(string name)
        {
            Name = name;
        }

        public string Name { get; }

        public JniObjectReference PeerReference => default;
    }
}
