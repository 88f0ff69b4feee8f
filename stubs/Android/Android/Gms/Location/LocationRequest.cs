// Part of the stand-in for the Android platform API: Google Play services (no registry serves its .NET bindings here).

namespace Android.Gms.Location
{
    /// <summary>What a listener asks of the fused provider (kept; fixes come when the host delivers them).</summary>
    public class LocationRequest : Java.Lang.Object
    {
        public const int PriorityHighAccuracy = 100;

        public LocationRequest()
        {
        }

        public int Priority { get; private set; } = 102;

        public long Interval { get; private set; } = 3600000;

        public long FastestInterval { get; private set; } = 600000;

        public LocationRequest SetPriority(int priority)
        {
            Priority = priority;
            return this;
        }

        public LocationRequest SetInterval(long millis)
        {
            Interval = millis;
            return this;
        }

        public LocationRequest SetFastestInterval(long millis)
        {
            FastestInterval = millis;
            return this;
        }
    }
}
