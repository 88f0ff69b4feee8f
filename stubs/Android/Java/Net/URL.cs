// Part of the stand-in for the Android platform API (no registry serves Mono.Android for .NET here).

namespace Java.Net
{
    /// <summary>java.net.URL: the URL text it was made from.</summary>
    public class URL : Java.Lang.Object
    {
        readonly string spec;

        public URL(string spec)
        {
            this.spec = spec;
        }

        public override string ToString() => spec;
    }
}
