// Part of the stand-in for the Android platform API (no registry serves Mono.Android for .NET here).

namespace Android.OS
{
    /// <summary>An object an intent or bundle can carry (nothing is marshalled here, so the writing members are left out).</summary>
    public interface IParcelable : Android.Runtime.IJavaObject
    {
    }
}
