// Part of the stand-in for the Android platform API (no registry serves Mono.Android for .NET here).
using System.Collections.Generic;

namespace Android.Locations
{
    /// <summary>
    /// Address lookups. Geocoding needs a backend service the device here does not have, so every lookup finds
    /// nothing (an empty list), as Android's geocoder does without one.
    /// </summary>
    public class Geocoder : Java.Lang.Object
    {
        public Geocoder(Android.Content.Context context)
        {
        }

        public IList<Address> GetFromLocationName(string locationName, int maxResults)
        {
            return new List<Address>();
        }

        public IList<Address> GetFromLocation(double latitude, double longitude, int maxResults)
        {
            return new List<Address>();
        }
    }
}
