// Part of the stand-in for the Android platform API (no registry serves Mono.Android for .NET here).

namespace Android.Print
{
    /// <summary>Print settings (paper, resolution...); the defaults are all the app asks for.</summary>
    public sealed class PrintAttributes : Java.Lang.Object
    {
        PrintAttributes()
        {
        }

        /// <summary>Builds PrintAttributes.</summary>
        public sealed class Builder : Java.Lang.Object
        {
            public Builder()
            {
            }

            public PrintAttributes Build() => new PrintAttributes();
        }
    }
}
