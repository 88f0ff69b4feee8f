// Part of the stand-in for the Android platform API (no registry serves Mono.Android for .NET here).
using System;
using System.Collections.Generic;
using System.Linq;

namespace Android.Locations
{
    /// <summary>
    /// Address lookups. The device's geocoder is a network service that can't be had here, so this one knows the
    /// places the host told the phone about (<see cref="AddPlace"/>, the phone's <c>place</c> command): a name lookup
    /// finds those whose address contains the text (ignoring case), a position lookup the nearest one.
    /// </summary>
    public class Geocoder : Java.Lang.Object
    {
        static readonly List<Address> places = new List<Address>();

        public Geocoder(Android.Content.Context context)
        {
        }

        /// <summary>Host hook: a place the geocoder knows from now on, its address as one line of text.</summary>
        public static void AddPlace(double latitude, double longitude, string address)
        {
            lock (places)
                places.Add(new Address { Latitude = latitude, Longitude = longitude, FeatureName = address, Thoroughfare = address });
        }

        public IList<Address> GetFromLocationName(string locationName, int maxResults)
        {
            lock (places)
                return places.Where(p => p.FeatureName.Contains(locationName ?? "", StringComparison.OrdinalIgnoreCase)).Take(maxResults).ToList();
        }

        public IList<Address> GetFromLocation(double latitude, double longitude, int maxResults)
        {
            lock (places)
                return places.OrderBy(p => Distance(latitude, longitude, p.Latitude, p.Longitude)).Take(maxResults).ToList();
        }

        /// <summary>The central angle between two points (haversine), which orders places as their distance does.</summary>
        static double Distance(double latitude1, double longitude1, double latitude2, double longitude2)
        {
            double Radians(double degrees) => degrees * Math.PI / 180;
            var a = Math.Pow(Math.Sin(Radians(latitude2 - latitude1) / 2), 2)
                + Math.Cos(Radians(latitude1)) * Math.Cos(Radians(latitude2)) * Math.Pow(Math.Sin(Radians(longitude2 - longitude1) / 2), 2);
            return 2 * Math.Asin(Math.Sqrt(Math.Min(1, a)));
        }
    }
}
