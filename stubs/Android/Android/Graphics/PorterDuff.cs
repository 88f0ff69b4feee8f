// Part of the stand-in for the Android platform API (no registry serves Mono.Android for .NET here).

namespace Android.Graphics
{
    /// <summary>Porter-Duff blending.</summary>
    public class PorterDuff : Java.Lang.Object
    {
        /// <summary>Blend modes (a Java enum).</summary>
        public sealed class Mode : Java.Lang.Object
        {
            Mode(string name)
            {
                Name = name;
            }

            public string Name { get; }

            public static readonly Mode Clear = new Mode("CLEAR");
            public static readonly Mode Src = new Mode("SRC");
            public static readonly Mode SrcOver = new Mode("SRC_OVER");
            public static readonly Mode SrcIn = new Mode("SRC_IN");
            public static readonly Mode SrcAtop = new Mode("SRC_ATOP");
            public static readonly Mode Multiply = new Mode("MULTIPLY");

            public override string ToString() => Name;
        }
    }
}
