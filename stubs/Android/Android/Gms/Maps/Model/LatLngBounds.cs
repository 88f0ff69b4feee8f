// Part of the stand-in for the Android platform API: Google Play services (no registry serves its .NET bindings here).
using System;

namespace Android.Gms.Maps.Model
{
    /// <summary>A latitude/longitude rectangle; it may cross the 180th meridian (then Southwest.Longitude > Northeast.Longitude).</summary>
    public sealed class LatLngBounds : Java.Lang.Object
    {
        public LatLngBounds(LatLng southwest, LatLng northeast)
        {
            Southwest = southwest;
            Northeast = northeast;
        }

        public LatLng Southwest { get; }

        public LatLng Northeast { get; }

        /// <summary>Grows a bounds to include points, choosing the smaller way round the globe for longitude.</summary>
        public sealed class Builder : Java.Lang.Object
        {
            double south = double.PositiveInfinity;
            double north = double.NegativeInfinity;
            double west = double.NaN;
            double east = double.NaN;

            public Builder()
            {
            }

            public Builder Include(LatLng point)
            {
                south = Math.Min(south, point.Latitude);
                north = Math.Max(north, point.Latitude);
                double lng = point.Longitude;
                if (double.IsNaN(west))
                {
                    west = lng;
                    east = lng;
                }
                else if (!Contains(lng))
                {
                    if (WestDistance(lng) < EastDistance(lng))
                        west = lng;
                    else
                        east = lng;
                }
                return this;
            }

            public LatLngBounds Build()
            {
                if (double.IsNaN(west))
                    throw new Java.Lang.IllegalStateException("no included points");
                return new LatLngBounds(new LatLng(south, west), new LatLng(north, east));
            }

            bool Contains(double lng) => west <= east ? west <= lng && lng <= east : west <= lng || lng <= east;

            double WestDistance(double lng) => ((west - lng) % 360 + 360) % 360;

            double EastDistance(double lng) => ((lng - east) % 360 + 360) % 360;
        }
    }
}
