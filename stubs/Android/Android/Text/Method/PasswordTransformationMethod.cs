// Part of the stand-in for the Android platform API (no registry serves Mono.Android for .NET here).

namespace Android.Text.Method
{
    /// <summary>Shows each character as a dot.</summary>
    public class PasswordTransformationMethod : Java.Lang.Object, ITransformationMethod
    {
        public static PasswordTransformationMethod Instance { get; } = new PasswordTransformationMethod();

        public string GetTransformation(string source, Android.Views.View view) => source == null ? null : new string('\u2022', source.Length);
    }
}
