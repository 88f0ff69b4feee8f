/*
 * Checks that a geopoint answer survives its data-string round trip and is shown in the provider's
 * units.
 */
using Synotec.Common;

namespace Synotec.Tests;

public class GeoPositionTests
{
    [Fact]
    public void GeopointAnswerTextRoundTripsAndShowsInTheProvidersUnits()
    {
        var position = new GeoPosition { Latitude = -33.865, Longitude = 151.2094, Altitude = 0, Accuracy = 10, Heading = 0 };

        // Only latitude and longitude are compared after parsing.
        var point = GeoPoint.FromDataString(position.ToDataString());
        Assert.Equal(position.Latitude, point.Latitude);
        Assert.Equal(position.Longitude, point.Longitude);

        Assert.Contains("ft", position.GetDisplayText(true, MeasurementType.Imperial));
        Assert.DoesNotContain("ft", position.GetDisplayText(true, MeasurementType.Metric));
        // A position with no values shows the localised Unknown text. Text that is not a point
        // parses to null.
        Assert.Equal(AppStrings.Current.Unknown, new GeoPosition().GetDisplayText(true, MeasurementType.Metric));
        Assert.Null(GeoPoint.FromDataString("north"));
    }
}
