// Part of the stand-in for the Android platform API: Google Play services (no registry serves its .NET bindings here).
using Android.Content;
using Android.StandIn;

namespace Android.Gms.Maps
{
    /// <summary>Initialises the maps SDK; it always comes up with the latest renderer.</summary>
    public static class MapsInitializer
    {
        public static int Initialize(Context context, Renderer preferredRenderer, IOnMapsSdkInitializedCallback callback)
        {
            if (callback != null)
                MainThread.Post(() => callback.OnMapsSdkInitialized(Renderer.Latest));
            return 0;
        }

        /// <summary>The map renderer (a Java enum).</summary>
        public sealed class Renderer : Java.Lang.Object
        {
            Renderer(string name)
            {
                Name = name;
            }

            public string Name { get; }

            public static readonly Renderer Legacy = new Renderer("LEGACY");
            public static readonly Renderer Latest = new Renderer("LATEST");

            public override string ToString() => Name;
        }
    }
}
