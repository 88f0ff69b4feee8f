/*
 * Geographic value types with their text forms. GeoPoint holds a latitude and longitude and parses
 * them from the first two space-separated numbers of a string. GeoPosition adds altitude,
 * accuracy, heading and other fields, and writes five space-separated values that
 * GeoPoint.FromDataString can read back as a point. Its display text treats zero fields as unknown
 * and picks one of several localized formats. GeoAddress stores seven pipe-delimited address
 * parts.
 */
using System;
using Synotec.Common.Utils;

namespace Synotec.Common
{
	public class GeoPoint : ILatLng
	{
		public double Latitude { get; set; }
		public double Longitude { get; set; }

		public GeoPoint() { }

		public GeoPoint(double latitude, double longitude)
		{
			this.Latitude = latitude;
			this.Longitude = longitude;
		}

		public string ToLatLonString(char separator = ' ')
		{
			// Uses the shared format culture, so (51.5, -0.1) becomes "51.5 -0.1" regardless of
			// device locale.
			return string.Format(SharedUtils.FormatCulture, "{0}{1}{2}", Latitude, separator, Longitude);
		}

		public string ToLonLatString(char separator = ' ')
		{
			return string.Format(SharedUtils.FormatCulture, "{0}{1}{2}", Longitude, separator, Latitude);
		}

		public static GeoPoint FromDataString(string geoString)
		{
			// Returns null for empty input, fewer than two space-separated tokens, or either token
			// not parsing as a number.
			if (!SharedUtils.HasValue(geoString))
				return null;

			// Tokens past the second, such as the altitude written by GeoPosition.ToDataString,
			// are ignored.
			string[] geoArray = geoString.Trim().Split(' ');
			if (!SharedUtils.HasValues(geoArray) || geoArray.Length < 2)
				return null;

			double? lat = geoArray[0].ToDoubleOrNull();
			double? lng = geoArray[1].ToDoubleOrNull();
			if (!lat.HasValue || !lng.HasValue)
				return null;

			return new GeoPoint(lat.Value, lng.Value);
		}

		public override string ToString()
		{
			// Uses current-culture number formatting, unlike the data strings above.
			return $"{this.Latitude},{this.Longitude}";
		}
	}

	public class GeoPosition : GeoPoint
	{
		public double Altitude { get; set; }
		public double Accuracy { get; set; }
		public double Heading { get; set; }
		public double Speed { get; set; }

		public string Title { get; set; }
		public string Subtitle { get; set; }

		public DateTime? Timestamp { get; set; }

		public string ToDataString()
		{
			// Order is latitude, longitude, altitude, accuracy, heading; speed, titles and
			// timestamp are not written.
			return string.Format(SharedUtils.FormatCulture, "{0} {1} {2} {3} {4}", Latitude, Longitude, Altitude, Accuracy, Heading);
		}

		public string GetDisplayText(bool isWide, MeasurementType measurementType, bool latlngOnly = false)
		{
			string result = string.Empty;

			// Accuracy at or below zero and altitude of exactly zero show as unknown; imperial
			// output converts metres to feet and switches the suffix to ft.
			string accuracy = Accuracy <= 0
				? AppStrings.Current.Unknown
				: GeoUtils.TruncateDouble(measurementType == MeasurementType.Imperial ? SharedUtils.MeterToFoot(Accuracy) : Accuracy, 3, 4)
				  + (measurementType == MeasurementType.Imperial ? "ft" : "m");
			string alt = Altitude == 0
				? AppStrings.Current.Unknown
				: GeoUtils.TruncateDouble(measurementType == MeasurementType.Imperial ? SharedUtils.MeterToFoot(Altitude) : Altitude, 3, 4)
				  + (measurementType == MeasurementType.Imperial ? "ft" : "m");

			// A point at exactly 0,0 counts as no fix.
			if (Latitude == 0 && Longitude == 0)
				return latlngOnly ? string.Empty : AppStrings.Current.Unknown;

			// The format is picked by which extras are non-zero. With only accuracy 5 in metric,
			// GPSDisplay is used with the coordinates and the accuracy text.
			if (latlngOnly || Altitude == 0 && Accuracy == 0 && Heading == 0)
				result = $"{GeoUtils.FormatGps(Latitude, "lat")} {GeoUtils.FormatGps(Longitude, "lon")}";
			else if (Altitude == 0 && Heading == 0)
				result = string.Format(AppStrings.Current.GPSDisplay, GeoUtils.FormatGps(Latitude, "lat"), GeoUtils.FormatGps(Longitude, "lon"), accuracy);
			else if (Heading == 0)
				result = string.Format(AppStrings.Current.GPSDisplay1, GeoUtils.FormatGps(Latitude, "lat"), GeoUtils.FormatGps(Longitude, "lon"), alt, accuracy);
			else
				result = string.Format(AppStrings.Current.GPSDisplay2, GeoUtils.FormatGps(Latitude, "lat"), GeoUtils.FormatGps(Longitude, "lon"), alt, accuracy, GeoUtils.FormatGps(Heading, "dir"));

			// Wide layouts put the multi-line text on one line.
			if (isWide)
				result = result.Replace("\n", ", ");

			return result;
		}
	}

	public class GeoAddress
	{
		public string SubThoroughFare { get; set; }
		public string ThoroughFare { get; set; }
		public string Locality { get; set; }
		public string SubAdminArea { get; set; }
		public string AdminArea { get; set; }
		public string PostalCode { get; set; }
		public string CountryISO { get; set; }

		public static GeoAddress FromDataString(string geoString)
		{
			// Input without any pipe is rejected; fields missing at the end stay null and extra
			// fields are ignored, so "12|High St|Town" fills only the first three.
			if (string.IsNullOrEmpty(geoString) || !geoString.Contains("|"))
				return null;
			
			string[] geoArray = geoString.Split('|');
			return new GeoAddress
			{
				SubThoroughFare = geoArray.Length > 0 ? geoArray[0] : null,
				ThoroughFare = geoArray.Length > 1? geoArray[1] : null,
				Locality = geoArray.Length > 2? geoArray[2] : null,
				SubAdminArea = geoArray.Length > 3? geoArray[3] : null,
				AdminArea = geoArray.Length > 4? geoArray[4] : null,
				PostalCode = geoArray.Length > 5? geoArray[5] : null,
				CountryISO = geoArray.Length > 6? geoArray[6] : null
			};
		}

		public string ToDataString()
		{
			// Always writes seven fields, and nulls become empty strings, so a round trip gives
			// empty strings where nulls were.
			return string.Format("{0}|{1}|{2}|{3}|{4}|{5}|{6}", SubThoroughFare, ThoroughFare, Locality, SubAdminArea, AdminArea, PostalCode, CountryISO);
		}

		public string GetDisplayText(bool isWide)
		{
			string format = AppStrings.Current.AddressDisplay;
			if (isWide)
				format = format.Replace("\n", ", ");

			// SubAdminArea is not passed, so format placeholders 0 to 5 map to street number,
			// street, locality, admin area, postal code and country.
			return string.Format(format, SubThoroughFare, ThoroughFare, Locality, AdminArea, PostalCode, CountryISO);
		}
	}
}
