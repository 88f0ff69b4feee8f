// Part of the stand-in for the Android platform API (no registry serves Mono.Android for .NET here).

namespace Android.Locations
{
    /// <summary>A geocoded address.</summary>
    public class Address : Java.Lang.Object
    {
        public double Latitude { get; set; }

        public double Longitude { get; set; }

        public string FeatureName { get; set; }

        public string SubThoroughfare { get; set; }

        public string Thoroughfare { get; set; }

        public string Locality { get; set; }

        public string SubAdminArea { get; set; }

        public string AdminArea { get; set; }

        public string PostalCode { get; set; }

        public string CountryCode { get; set; }
    }
}
