// Part of the stand-in for the Android platform API (no registry serves Mono.Android / AndroidX bindings for .NET here).

namespace Java.Util
{
    /// <summary>Keeps the namespace Java.Util declared: the app imports it but calls nothing in it.</summary>
    public static class __NsPlaceholder
    {
    }
}
