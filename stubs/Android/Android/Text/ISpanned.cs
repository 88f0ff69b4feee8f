// Part of the stand-in for the Android platform API (no registry serves Mono.Android for .NET here).

namespace Android.Text
{
    /// <summary>Text with markup (held as its plain characters here).</summary>
    public interface ISpanned : Java.Lang.ICharSequence
    {
    }
}
