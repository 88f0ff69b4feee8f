// Part of the stand-in for the Android platform API (no registry serves Mono.Android for .NET here).

namespace Android.Text
{
    /// <summary>Editable text (read as a string here).</summary>
    public interface IEditable : Java.Lang.ICharSequence
    {
    }
}
