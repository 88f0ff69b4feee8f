// Part of the stand-in for the Android platform API (no registry serves Mono.Android for .NET here).

namespace Android.Util
{
    /// <summary>The attributes of a view element in a layout file.</summary>
    public interface IAttributeSet
    {
        int AttributeCount { get; }

        string GetAttributeName(int index);

        string GetAttributeValue(int index);

        string GetAttributeValue(string namespaceUri, string name);
    }
}
