// Part of the stand-in for the Android platform API (no registry serves Mono.Android for .NET here).

namespace Android.Locations
{
    /// <summary>A location provider of the device, by name.</summary>
    public class LocationProvider : Java.Lang.Object
    {
        internal LocationProvider(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }
}
