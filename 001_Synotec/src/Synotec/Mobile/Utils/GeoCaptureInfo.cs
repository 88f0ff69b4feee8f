/*
 * Wraps the last GeoPosition in an ObjectInfo under its declared type, so a null position still
 * records GeoPosition.
 */
using ServiceStack;
using ServiceStack.Text;
using NRosa.Core.Model;
using Synotec.Common;

namespace Synotec.Mobile.Utils
{
	public class GeoCaptureInfo
	{
		public ObjectInfo LastPosition { get; set; }

		public GeoCaptureInfo(GeoPosition lastPosition)
		{
			LastPosition = new ObjectInfo(typeof(GeoPosition), lastPosition);
		}
	}
}
