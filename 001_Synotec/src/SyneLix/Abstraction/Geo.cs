/*
 * Provides Android geolocation for the shared GeoBase contract: address lookup and reverse lookup
 * through the platform Geocoder on background threads, position and heading read from photo EXIF
 * tags, and live tracking. StartListening checks for Google Play services and location
 * permissions, then connects a GoogleApiClient whose listener passes fused location fixes to
 * AppConfig.Geo. Unless FastAcquisition is set, it also registers accelerometer and magnetic
 * sensors whose listener turns smoothed readings into a declination-corrected heading. Both
 * listeners report back through AppConfig.Geo, and StopListening detaches them so a later
 * StartListening can reconnect the same Play services client.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Android.Locations;
using Android.Media;
using Newtonsoft.Json.Linq;
using Synotec.Common;
using Synotec.Common.Utils;
using SyneLix.Utils;
using Synotec.Mobile;
using Synotec.Mobile.Abstraction;
using Java.IO;
using GoogleApiClient = Android.Gms.Common.Apis.GoogleApiClient;
using LocationServices = Android.Gms.Location.LocationServices;
using Android.Hardware;
using Android.Gms.Common.Apis;
using Android.Gms.Location;
using Android.OS;
using Android.Gms.Common;
using Android.Runtime;
using Math = System.Math;
using Android.App;
using Synotec.Mobile.Models;
using System.Threading;

namespace SyneLix.Abstraction
{
	public class Geo : GeoBase
	{
		/// <summary>
		/// Coarse and fine location permissions are requested together before any location
		/// listening begins.
		/// </summary>
		public static readonly List<string> LocationPerms = new List<string> { Android.Manifest.Permission.AccessCoarseLocation, Android.Manifest.Permission.AccessFineLocation };
		/// <summary>
		/// Holds the callback of the one geocode request allowed to finish; a newer request
		/// replaces it, and a worker thread reports only if it can still swap this field from its
		/// own callback to null.
		/// </summary>
		private Action<List<GeoPosition>> _geocodeCallback;
		private Action<GeoAddress> _reverseGeocodeCallback;

		private GooglePlayServicesLocationListener _gplayLocationListener;
		private SensorEventListener _sensorListener;

    public override bool HasMaps { get { return true; } }

		public override bool HasGPS
		{
			get
			{
				try
				{
					var lm = (LocationManager)((Activity)AppConfig.Navigation.CurrentView).GetSystemService(Context.LocationService);
					return lm.GetProvider(LocationManager.GpsProvider) != null && lm.IsProviderEnabled(LocationManager.GpsProvider);
				}
				catch (System.Exception exc)
				{
					// Any exception, for instance when the current view is not an Activity,
					// reports GPS as available rather than missing.
					return true;
				}
			}
		}

		public override void Geocode(IContext context, string addressText, Action<List<GeoPosition>> callback)
		{
			// Swapping in the new callback and handing the previous one null keeps at most one
			// geocode outstanding; the superseded caller hears null at once instead of a late
			// result.
			var pendingCallback = Interlocked.Exchange(ref _geocodeCallback, callback);
			if (pendingCallback != null)
				pendingCallback(null);

			new Thread(() =>
			{
				try
				{
					// Geocoder does blocking lookups, hence the background thread; up to 10
					// matches are requested, and the callback runs on this worker thread.
					var results = new Geocoder(context.Context as Context).GetFromLocationName(addressText, 10);
					if (results == null || results.Count == 0)
					{
						// The compare-exchange makes delivery once-only: if a newer request
						// already took the field, this result is dropped because the old callback
						// was already given null.
						if (Interlocked.CompareExchange(ref _geocodeCallback, null, callback) == callback)
							callback(null);
						return;
					}

					var list = new List<GeoPosition>();
					// Each match becomes one GeoPosition titled by its feature name, kept in the
					// geocoder's order.
					foreach (var res in results)
						list.Add(new GeoPosition { Latitude = res.Latitude, Longitude = res.Longitude, Title = res.FeatureName });

					if (Interlocked.CompareExchange(ref _geocodeCallback, null, callback) == callback)
						callback(list);
				}
				catch (System.Exception exc)
				{
					AppConfig.Logger.Error("Geocode", exc);
					if (Interlocked.CompareExchange(ref _geocodeCallback, null, callback) == callback)
						callback(null);
				}
				finally
				{
					// Clears the shared field only while it still holds this request's callback.
					Interlocked.CompareExchange(ref _geocodeCallback, null, callback);
				}
			}).Start();
		}

		public override void ReverseGeocode(IContext context, GeoPosition pos, Action<GeoAddress> callback)
		{
			// Uses the same one-outstanding-request scheme as Geocode, with its own callback field
			// so forward and reverse lookups do not cancel each other.
			var pendingCallback = Interlocked.Exchange(ref _reverseGeocodeCallback, callback);
			if (pendingCallback != null)
				pendingCallback(null);

			new Thread(() =>
			{
				try
				{
					// Only the best single match is requested, and the address is built from
					// results[0] alone.
					var results = new Geocoder(context.Context as Context).GetFromLocation(pos.Latitude, pos.Longitude, 1);
					if (results == null || results.Count == 0)
					{
						if (Interlocked.CompareExchange(ref _reverseGeocodeCallback, null, callback) == callback)
							callback(null);
						return;
					}

					var addy = new GeoAddress
					{
						SubThoroughFare = results[0].SubThoroughfare,
						ThoroughFare = results[0].Thoroughfare,
						Locality = results[0].Locality,
						SubAdminArea = results[0].SubAdminArea,
						AdminArea = results[0].AdminArea,
						PostalCode = results[0].PostalCode,
						CountryISO = results[0].CountryCode
					};
					if (Interlocked.CompareExchange(ref _reverseGeocodeCallback, null, callback) == callback)
						callback(addy);
				}
				catch (System.Exception exc)
				{
					AppConfig.Logger.Error("ReverseGeocode", exc);
					if (Interlocked.CompareExchange(ref _reverseGeocodeCallback, null, callback) == callback)
						callback(null);
				}
				finally
				{
					Interlocked.CompareExchange(ref _reverseGeocodeCallback, null, callback);
				}
			}).Start();
		}

		public override GeoPosition GetGpsDataFromImage(string filePath)
		{
			var exif = new ExifInterface(filePath);
			if (exif == null)
				return null;

			var _pos = new GeoPosition();

			// Each tag is read only when present, so missing tags leave the GeoPosition defaults
			// in place.
			if (exif.GetAttribute("GPSAltitude") != null)
				_pos.Altitude = exif.GetAttributeDouble("GPSAltitude", 0);

			// A real image direction tag takes precedence; otherwise the Model tag is parsed as
			// the heading.
			if (exif.GetAttribute("GPSImgDirection") != null)
				_pos.Heading = exif.GetAttributeDouble("GPSImgDirection", 0);
			else if (exif.GetAttribute("Model") != null)
				//we stored in the exif manually
				_pos.Heading = exif.GetAttribute("Model").ParseDoubleSafe();

			if (exif.GetAttribute("GPSLatitude") != null)
			{
				var latTag = exif.GetAttribute("GPSLatitude");
				_pos.Latitude = GeoUtils.ToGeoDegrees(latTag);
				// EXIF stores only the magnitude and the reference tag supplies the sign, so S
				// makes latitude negative and W makes longitude negative.
				if (exif.GetAttribute("GPSLatitudeRef") == "S")
					_pos.Latitude *= -1;
			}
			if (exif.GetAttribute("GPSLongitude") != null)
			{
				var lonTag = exif.GetAttribute("GPSLongitude");
				_pos.Longitude = GeoUtils.ToGeoDegrees(lonTag);
				if (exif.GetAttribute("GPSLongitudeRef") == "W")
					_pos.Longitude *= -1;
			}
			if (exif.GetAttribute("GPSSpeed") != null)
			{
				// The stored unit follows the app's measurement setting, and both branches end in
				// metres per second; for example, 22.3694 mph and 36 km/h each give 10 m/s.
				if (AppConfig.Provider.MeasurementType == MeasurementType.Imperial)
				{
					// Convert speed (mph) to meters per second
					const double mphPerMetersPerSecond = 2.23694;
					_pos.Speed = exif.GetAttributeDouble("GPSSpeed", 0) / mphPerMetersPerSecond;
				}
				else
				{
					// Convert speed km/h to meters per second
					_pos.Speed = exif.GetAttributeDouble("GPSSpeed", 0) / 3.6;
				}
			}

			// Accuracy defaults to 0 and is read from a UserComment of the form accuracy=12.5,
			// which yields 12.5.
			_pos.Accuracy = 0;
			if (exif.GetAttribute("UserComment") != null)
				_pos.Accuracy = exif.GetAttribute("UserComment").Replace("accuracy=", string.Empty).ParseDoubleSafe();

			return _pos;
		}

		protected override void StartListening()
		{
			var context = AppConfig.Navigation.CurrentView as Activity;

			// Fused location needs Play services, so without them the capture is ended at once
			// through the base class.
			if (!DroidUtils.IsGooglePlayServicesInstalled(context))
			{
				RaiseLocationCapturedAndStop();
				return;
			}
			// Permission prompting is asynchronous; StartListeningInternal continues with whether
			// the permissions were granted.
			DroidUtils.EnsurePermissionsAsync(context, LocationPerms, StartListeningInternal);
		}

		private void StartListeningInternal(bool permitted)
		{
			if (!permitted)
			{
				RaiseLocationCapturedAndStop();
				return;
			}

			var context = AppConfig.Navigation.CurrentView as Activity;


			// The Play services client is built once and reused. On later starts the old updates
			// are removed and the client disconnected first, so Connect below leads to a fresh
			// OnConnected that requests updates again.
			if (_gplayLocationListener == null)
			{
				_gplayLocationListener = new GooglePlayServicesLocationListener();
				var locationClient = new GoogleApiClient.Builder(context)
					.AddApi(LocationServices.API)
					.AddConnectionCallbacks(_gplayLocationListener)
					.AddOnConnectionFailedListener(_gplayLocationListener)
					.Build();
				_gplayLocationListener.LocationClient = locationClient;
			}
			else
				_gplayLocationListener.StopListening();

			if (!_gplayLocationListener.LocationClient.IsConnected)
				_gplayLocationListener.LocationClient.Connect();

			// Fast acquisition wants a position only, so the compass sensors are not started.
			if (FastAcquisition)
				return;

			try
			{
				// A previous sensor listener is unregistered before being replaced, so the old one
				// stops feeding headings.
				if (_sensorListener != null)
					_sensorListener.StopListening();

				var mgr = (SensorManager)((Context)context).GetSystemService(Context.SensorService);
				var accelerometerSensor = mgr.GetDefaultSensor(SensorType.Accelerometer);
				var compassSensor = mgr.GetDefaultSensor(SensorType.MagneticField);
				_sensorListener = new SensorEventListener
				{
					SensorManager = mgr,
					StartTime = CoreTime.Now,
					DesiredAccuracy = DesiredAccuracy
				};
				// Both sensors report to the same listener at UI rate; a heading appears only
				// after each has delivered at least one reading.
				mgr.RegisterListener(_sensorListener, accelerometerSensor, SensorDelay.Ui);
				mgr.RegisterListener(_sensorListener, compassSensor, SensorDelay.Ui);
			}
			catch (System.Exception exc)
			{
				AppConfig.Logger.Error("CaptureLocation", exc);
			}
		}

		public override void StopListening()
		{
			// The base stop runs first, then both platform listeners are detached; each stays null
			// until StartListeningInternal has created it.
			base.StopListening();

			if (_gplayLocationListener != null)
				_gplayLocationListener.StopListening();
			if (_sensorListener != null)
				_sensorListener.StopListening();
		}
	}

	/// <summary>
	/// Bridges Play services connection and fused location callbacks to AppConfig.Geo; a connection
	/// that drops, is suspended or fails ends the capture.
	/// </summary>
	public class GooglePlayServicesLocationListener
		: Java.Lang.Object
		  , GoogleApiClient.IOnConnectionFailedListener
		  , GoogleApiClient.IConnectionCallbacks
		  , Android.Gms.Location.ILocationListener
	{
		public GoogleApiClient LocationClient { get; set; }

		public void StopListening()
		{
			// Updates are removed only from a connected client, so a client that never connected
			// is left untouched.
			if (LocationClient != null && LocationClient.IsConnected)
			{
				LocationServices.FusedLocationApi.RemoveLocationUpdates(LocationClient, this);
				LocationClient.Disconnect();
			}
		}

		public void OnLocationChanged(Android.Locations.Location p0)
		{
			// Only latitude, longitude, accuracy and altitude are passed on; the fix's speed and
			// bearing are not used.
			AppConfig.Geo.OnLocationChanged(new GeoPosition
			{
				Latitude = p0.Latitude,
				Longitude = p0.Longitude,
				Accuracy = p0.Accuracy,
				Altitude = p0.Altitude
			});
		}

		public void OnConnected(Bundle p0)
		{
			// GooglePlay pulled the trigger - start listening
			LocationRequest locReq = new LocationRequest();
			// Requests high accuracy every 1000 ms, while updates produced for other requests are
			// accepted as often as every 500 ms.
			locReq.SetPriority(LocationRequest.PriorityHighAccuracy);
			locReq.SetFastestInterval(500);
			locReq.SetInterval(1000);
			LocationServices.FusedLocationApi.RequestLocationUpdates(LocationClient, locReq, this);
		}

		public void OnDisconnected()
		{
			AppConfig.Geo.RaiseLocationCapturedAndStop();
		}

		public void OnConnectionFailed(ConnectionResult p0)
		{
			AppConfig.Geo.RaiseLocationCapturedAndStop();
		}

    public void OnConnectionSuspended(int cause)
    {
			AppConfig.Geo.RaiseLocationCapturedAndStop();
    }

    protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				StopListening();
				LocationClient = null;
			}
			base.Dispose(disposing);
		}
	}

	/// <summary>
	/// Turns accelerometer and magnetic readings into a compass heading for AppConfig.Geo, but only
	/// while the last reported sensor accuracy is high and a last position is known.
	/// </summary>
	public class SensorEventListener
		: Java.Lang.Object
		  , ISensorEventListener
	{
		public const int WARMUPSECS = 5;
		public int DesiredAccuracy { get; set; }
		public int TimeoutSecs { get; set; }
		public DateTime StartTime { get; set; }
		public SensorManager SensorManager { get; set; }

		private float[] _accVals;
		private float[] _magVals;
		private const float LOW_PASS_ALPHA = 0.15f;
		/// <summary>
		/// Starts at low, so no heading is emitted until OnAccuracyChanged reports high accuracy.
		/// </summary>
		private SensorStatus _lastAccuracy = SensorStatus.AccuracyLow;
		/// <summary>
		/// Records when the calibration hint was last shown; MinValue lets the first low-accuracy
		/// report show it at once.
		/// </summary>
		private DateTime _accuracyLowSince = DateTime.MinValue;

		public void StopListening()
		{
			if (SensorManager != null)
				SensorManager.UnregisterListener(this);
			SensorManager = null;
		}

		public void OnAccuracyChanged(Sensor sensor, SensorStatus accuracy)
		{
			_lastAccuracy = accuracy;

			if (AppConfig.Geo.UpdateBusyWithProgress && _lastAccuracy != SensorStatus.AccuracyHigh)
			{
				// Limits the hint to once per second; for example, reports 0.2 s and 0.8 s after a
				// shown hint are ignored.
				if (_accuracyLowSince < CoreTime.Now.AddSeconds(-1))
				{
					_accuracyLowSince = CoreTime.Now;
					AppConfig.DeviceInfo.TryUpdateBusyMessage("\n\n" + AppStrings.Current.CalibrationNeeded);
				}
			}
		}


		private static readonly DateTime Jan1st1970 = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
		public void OnSensorChanged(SensorEvent e)
		{
			// Get the most recent reading from the sensor
			switch (e.Sensor.Type)
			{
				case SensorType.Accelerometer:
					// ToArray copies the values, so the first reading can serve as filter state
					// without sharing the event's buffer.
					_accVals = LowPassFilter(e.Values.ToArray(), _accVals);
					break;
				case SensorType.MagneticField:
					_magVals = LowPassFilter(e.Values.ToArray(), _magVals);
					break;
			}
			if (_accVals == null || _magVals == null)
				return;

			float[] rotationMatrix = new float[9];
			if (!SensorManager.GetRotationMatrix(rotationMatrix, null, _accVals, _magVals))
				// Rotation matrices only valid if each array is not null.
				return;

			float[] remappedRotationMatrix = new float[9];
			// The X/Z remap computes orientation as if the device were held upright rather than
			// lying flat.
			SensorManager.RemapCoordinateSystem(rotationMatrix, Axis.X,
												Axis.Z, remappedRotationMatrix);

			//orientVals[0] = azimuth (from the magnetic sensor),
			//orientVals[1] = pitch (from the accelerometer around the back and front of the device (lifting head or feet up),
			//orientVals[2] = roll (from the accelerometer sideways aroud the device (spinning round a vertical axis in your hand))
			float[] radianVals = new float[3];
			SensorManager.GetOrientation(remappedRotationMatrix, radianVals);
			float azimuthRad = radianVals[0];

			// Converts radians to degrees in the range -180 to 180; for example, -1.5708 rad
			// becomes -90.
			double azimuth = 180 * azimuthRad / Math.PI;
			if (double.IsNaN(azimuth))
				return;

			var lastPos = AppConfig.Geo.LastPosition;
			if (lastPos == null || _lastAccuracy != SensorStatus.AccuracyHigh)
				return;

			// The declination at the last known position and current time turns the magnetic
			// azimuth into a true heading; for example, azimuth -90 with declination 3 gives -87,
			// which is wrapped below to 273.
			var geoField = new GeomagneticField((float)lastPos.Latitude, (float)lastPos.Longitude, (float)lastPos.Altitude, CurrentTimeMillis());
			var correctedHeading = azimuth + geoField.Declination;
			// Keep value within [0, 360).
			if (correctedHeading < 0)
				correctedHeading += 360;

			AppConfig.Geo.OnHeadingChanged(correctedHeading);
		}

		private static float[] LowPassFilter(float[] input, float[] output)
		{
			if (output == null)
				return input;

			// Exponential smoothing moves each stored value 15% toward the new reading, so stored
			// 10 and input 20 give 11.5; the first call adopts the input as-is.
			for (var i = 0; i < input.Length; i++)
				output[i] = output[i] + LOW_PASS_ALPHA * (input[i] - output[i]);

			return output;
		}

		/// <summary>
		/// Returns milliseconds since the Unix epoch in UTC, the time form GeomagneticField
		/// expects.
		/// </summary>
		public static long CurrentTimeMillis()
		{
			return (long)(CoreTime.UtcNow - Jan1st1970).TotalMilliseconds;
		}

		protected override void Dispose(bool disposing)
		{
			// Disposal unregisters the listener from the sensor manager before the Java peer is
			// released.
			if (disposing)
				StopListening();
			base.Dispose(disposing);
		}
	}


}
