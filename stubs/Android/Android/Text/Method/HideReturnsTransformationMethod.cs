// Part of the stand-in for the Android platform API (no registry serves Mono.Android for .NET here).

namespace Android.Text.Method
{
    /// <summary>Shows text as it is (used to unmask a password).</summary>
    public class HideReturnsTransformationMethod : Java.Lang.Object, ITransformationMethod
    {
        public static HideReturnsTransformationMethod Instance { get; } = new HideReturnsTransformationMethod();

        public string GetTransformation(string source, Android.Views.View view) => source?.Replace('\r', '\uFEFF');
    }
}
