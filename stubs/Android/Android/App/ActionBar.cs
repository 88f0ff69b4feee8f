// Part of the stand-in for the Android platform API (no registry serves Mono.Android for .NET here).

namespace Android.App
{
    /// <summary>The action bar (type only: imported with 'using static', so it keeps no nested types or static members).</summary>
    public abstract class ActionBar : Java.Lang.Object
    {
    }
}
