// Part of the stand-in for the Android platform API (no registry serves Mono.Android for .NET here).

namespace Android.Views.InputMethods
{
    /// <summary>Flags for hiding the keyboard.</summary>
    public enum HideSoftInputFlags
    {
        None = 0,
        ImplicitOnly = 1,
        NotAlways = 2,
    }
}
