// Part of the stand-in for the Android platform API (no registry serves Mono.Android for .NET here).

namespace Android.Content
{
    /// <summary>A dialog as its listeners see it.</summary>
    public interface IDialogInterface : Android.Runtime.IJavaObject
    {
        void Cancel();

        void Dismiss();
    }
}
