/*
 * Holds the points and screen title for a map display.
 */
using System.Collections.Generic;
using Synotec.Common;

namespace Synotec.Mobile.Abstraction
{
	public class MapDisplayParameters
	{
		public List<GeoPosition> Points { get; set; }
		public string ScreenTitle { get; set; }
	}
}
