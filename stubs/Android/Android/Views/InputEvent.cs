// Part of the stand-in for the Android platform API (no registry serves Mono.Android for .NET here).

namespace Android.Views
{
    /// <summary>Base of input events.</summary>
    public abstract class InputEvent : Java.Lang.Object
    {
    }
}
