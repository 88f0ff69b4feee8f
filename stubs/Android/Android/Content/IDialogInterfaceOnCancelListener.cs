// Part of the stand-in for the Android platform API (no registry serves Mono.Android for .NET here).

namespace Android.Content
{
    /// <summary>Called when a dialog is cancelled.</summary>
    public interface IDialogInterfaceOnCancelListener : Android.Runtime.IJavaObject
    {
        void OnCancel(IDialogInterface dialog);
    }
}
