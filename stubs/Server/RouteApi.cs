// Part of the stand-in for the app's backend (which can't be had here).

using System.Globalization;

namespace Synotec.Stubs.Server;

/// <summary>
/// GET maprouting: no road data or routing engine is served here, so the route is the great
/// circle between the two points: waypoints about every kilometre along it, the haversine
/// distance in metres and the time in seconds at a set speed for the route type.
/// </summary>
public sealed class RouteApi
{
    private const double EarthRadius = 6371008.8;

    private static readonly Dictionary<string, double> KmPerHour = new(StringComparer.OrdinalIgnoreCase)
    {
        ["CarShortest"] = 50, ["CarFastest"] = 80, ["CarEfficient"] = 65, ["Pedestrian"] = 5, ["Bicycle"] = 15,
    };

    private readonly Accounts _accounts;

    public RouteApi(Accounts accounts)
    {
        _accounts = accounts;
    }

    /// <summary>
    /// GET maprouting?accessKey&amp;sourceGeoString=lat,lon&amp;destinationGeoString=lat,lon&amp;routeType:
    /// a missing or bad point or route type is an ArgumentException; the same point twice, or two
    /// opposite points (no one great circle), has no route.
    /// </summary>
    public IResult MapRouting(HttpRequest request)
    {
        _accounts.RequireUser(AccessKey.From(request));
        var from = Point(request, "sourceGeoString");
        var to = Point(request, "destinationGeoString");
        var type = request.Query["routeType"].FirstOrDefault() ?? "";
        if (!KmPerHour.TryGetValue(type, out var speed))
        {
            throw ApiException.BadRequest($"routeType '{type}' is not one of {string.Join(", ", KmPerHour.Keys)}.");
        }
        var (lat1, lon1, lat2, lon2) = (Rad(from.Lat), Rad(from.Lon), Rad(to.Lat), Rad(to.Lon));
        var h = Math.Pow(Math.Sin((lat2 - lat1) / 2), 2) + Math.Cos(lat1) * Math.Cos(lat2) * Math.Pow(Math.Sin((lon2 - lon1) / 2), 2);
        var angle = 2 * Math.Asin(Math.Sqrt(Math.Min(1, h)));
        if (angle < 1e-9 || Math.PI - angle < 1e-6)
        {
            return Wire.Json(new MapRoutingResponseWire { HasRoute = false, RouteWayPoints = new List<GeoPointWire>() });
        }
        var distance = angle * EarthRadius;
        var steps = (int)Math.Clamp(Math.Ceiling(distance / 1000), 1, 200);
        var points = new List<GeoPointWire>();
        for (var i = 0; i <= steps; i++)
        {
            // Spherical linear interpolation between the two points' unit vectors.
            var f = (double)i / steps;
            var a = Math.Sin((1 - f) * angle) / Math.Sin(angle);
            var b = Math.Sin(f * angle) / Math.Sin(angle);
            var x = a * Math.Cos(lat1) * Math.Cos(lon1) + b * Math.Cos(lat2) * Math.Cos(lon2);
            var y = a * Math.Cos(lat1) * Math.Sin(lon1) + b * Math.Cos(lat2) * Math.Sin(lon2);
            var z = a * Math.Sin(lat1) + b * Math.Sin(lat2);
            // Rounded to 6 decimals (about 10 cm), so the ends are the two points as given.
            points.Add(new GeoPointWire { Latitude = Math.Round(Deg(Math.Atan2(z, Math.Sqrt(x * x + y * y))), 6), Longitude = Math.Round(Deg(Math.Atan2(y, x)), 6) });
        }
        return Wire.Json(new MapRoutingResponseWire
        {
            HasRoute = true,
            Distance = (int)Math.Round(distance),
            Time = (int)Math.Round(distance / (speed / 3.6)),
            RouteWayPoints = points,
        });
    }

    private static (double Lat, double Lon) Point(HttpRequest request, string name)
    {
        var parts = (request.Query[name].FirstOrDefault() ?? "").Split(',');
        if (parts.Length != 2
            || !double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var lat)
            || !double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var lon)
            || Math.Abs(lat) > 90 || Math.Abs(lon) > 180)
        {
            throw ApiException.BadRequest($"{name} must be 'latitude,longitude' in degrees.");
        }
        return (lat, lon);
    }

    private static double Rad(double degrees) => degrees * Math.PI / 180;

    private static double Deg(double radians) => radians * 180 / Math.PI;
}

public sealed class MapRoutingResponseWire
{
    public bool HasRoute { get; set; }
    public int Time { get; set; }
    public int Distance { get; set; }
    public List<GeoPointWire> RouteWayPoints { get; set; }
}

public sealed class GeoPointWire
{
    public double Latitude { get; set; }
    public double Longitude { get; set; }
}
