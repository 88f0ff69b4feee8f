// Part of the stand-in for the Android platform API (no registry serves Mono.Android for .NET here).

namespace Android.Text.Method
{
    /// <summary>Changes how text is shown (e.g. password dots).</summary>
    public interface ITransformationMethod : Android.Runtime.IJavaObject
    {
        string GetTransformation(string source, Android.Views.View view);
    }
}
