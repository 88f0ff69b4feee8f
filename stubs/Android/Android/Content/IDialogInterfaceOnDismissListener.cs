// Part of the stand-in for the Android platform API (no registry serves Mono.Android for .NET here).

namespace Android.Content
{
    /// <summary>Called when a dialog is dismissed.</summary>
    public interface IDialogInterfaceOnDismissListener : Android.Runtime.IJavaObject
    {
        void OnDismiss(IDialogInterface dialog);
    }
}
