// Part of the stand-in for the Android platform API (no registry serves Mono.Android for .NET here).
using SkiaSharp;

namespace Android.Graphics
{
    /// <summary>A 3x3 transform (backed by SKMatrix).</summary>
    public class Matrix : Java.Lang.Object
    {
        public Matrix()
        {
            Value = SKMatrix.Identity;
        }

        internal SKMatrix Value { get; set; }

        public bool IsIdentity => Value.IsIdentity;

        public void Reset() => Value = SKMatrix.Identity;

        public bool PostRotate(float degrees)
        {
            Value = Value.PostConcat(SKMatrix.CreateRotationDegrees(degrees));
            return true;
        }

        public bool PostRotate(float degrees, float px, float py)
        {
            Value = Value.PostConcat(SKMatrix.CreateRotationDegrees(degrees, px, py));
            return true;
        }

        public bool PostScale(float sx, float sy)
        {
            Value = Value.PostConcat(SKMatrix.CreateScale(sx, sy));
            return true;
        }

        public bool PostTranslate(float dx, float dy)
        {
            Value = Value.PostConcat(SKMatrix.CreateTranslation(dx, dy));
            return true;
        }
    }
}
