// Part of the stand-in for the Android platform API (no registry serves Mono.Android for .NET here).

namespace Android.Views.InputMethods
{
    /// <summary>Flags for showing the keyboard.</summary>
    public enum ShowFlags
    {
        Implicit = 1,
        Forced = 2,
    }
}
