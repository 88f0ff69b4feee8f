// Part of the stand-in for the Android platform API (no registry serves Mono.Android for .NET here).

namespace Android.Text
{
    /// <summary>Filters what is typed into an editable: returns the replacement for source[start,end) or null to keep it.</summary>
    public interface IInputFilter : Android.Runtime.IJavaObject
    {
        Java.Lang.ICharSequence FilterFormatted(Java.Lang.ICharSequence source, int start, int end, ISpanned dest, int dstart, int dend);
    }
}
