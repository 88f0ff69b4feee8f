// Part of the stand-in for the Android platform API (no registry serves Mono.Android for .NET here).

namespace Android.Views
{
    /// <summary>What a view knows of its parent.</summary>
    public interface IViewParent : Android.Runtime.IJavaObject
    {
        IViewParent Parent { get; }

        void RequestDisallowInterceptTouchEvent(bool disallowIntercept);

        void RequestLayout();

        bool IsLayoutRequested { get; }
    }
}
