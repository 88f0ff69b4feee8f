// Part of the stand-in for the Android platform API: the Google Maps utility library (no registry serves its .NET bindings here).
using System.Collections;
using System.Collections.Generic;
using Android.Gms.Maps.Model;

namespace Android.Gms.Maps.Utils.Clustering.Algorithm
{
    /// <summary>A cluster with a fixed centre.</summary>
    sealed class StaticCluster : Java.Lang.Object, ICluster
    {
        readonly List<Java.Lang.Object> items = new List<Java.Lang.Object>();

        public StaticCluster(LatLng center)
        {
            Position = center;
        }

        public LatLng Position { get; }

        public ICollection Items => items;

        public int Size => items.Count;

        public void Add(Java.Lang.Object item) => items.Add(item);

        public void Remove(Java.Lang.Object item) => items.Remove(item);
    }
}
