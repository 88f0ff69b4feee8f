// Part of the stand-in for the Android platform API (no registry serves Mono.Android for .NET here).

namespace Android.Locations
{
    /// <summary>A location fix.</summary>
    public class Location : Java.Lang.Object
    {
        public Location(string provider)
        {
            Provider = provider;
        }

        public string Provider { get; set; }

        public double Latitude { get; set; }

        public double Longitude { get; set; }

        /// <summary>Metres above the WGS84 ellipsoid.</summary>
        public double Altitude { get; set; }

        /// <summary>Horizontal accuracy radius in metres.</summary>
        public float Accuracy { get; set; }
    }
}
