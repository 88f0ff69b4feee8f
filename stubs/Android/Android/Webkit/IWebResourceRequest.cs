// Part of the stand-in for the Android platform API (no registry serves Mono.Android for .NET here).
using Android.Runtime;

namespace Android.Webkit
{
    /// <summary>A request a web view makes.</summary>
    public interface IWebResourceRequest : IJavaObject
    {
        Android.Net.Uri Url { get; }
        bool IsForMainFrame { get; }
    }
}
