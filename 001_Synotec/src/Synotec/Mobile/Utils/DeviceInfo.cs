/*
 * Holds a snapshot of the screen: size, safe-area insets, whether it is a tablet, orientation,
 * whether input is mouse only, and scroll bar sizes. The insets are stored in ObjectInfo under
 * their declared FlexSpacing type.
 */
using ServiceStack;
using ServiceStack.Text;
using NRosa.Core.Model;
using Synotec.Mobile.Models;
using Synotec.Mobile.UI;

namespace Synotec.Mobile.Utils
{
	public class DeviceInfo
	{
		public int ScreenWidth { get; set; }
		public int ScreenHeight { get; set; }
		public int VerticalScrollBarWidth { get; set; }
		public int HorizontalScrollBarHeight { get; set; }
		public bool IsTablet { get; set; }
		public bool IsLandscape { get; set; }
		public bool MouseOnly { get; set; }
		public ObjectInfo ScreenInsets { get; set; }

		/// <summary>
		/// The constructor's arguments differ in order from the properties: the insets come third,
		/// and the scroll bar sizes come last.
		/// </summary>
		public DeviceInfo(int width, int height, FlexSpacing insets, bool isTablet, bool isLandscape, bool mouseOnly, int verticalScrollBarWidth, int horizontalScrollBarHeight)
		{
			ScreenWidth = width;
			ScreenHeight = height;
			// The declared type is used, so the type is still recorded when insets is null.
			ScreenInsets = new ObjectInfo(typeof(FlexSpacing), insets);
			IsTablet = isTablet;
			IsLandscape = isLandscape;
			MouseOnly = mouseOnly;
			VerticalScrollBarWidth = verticalScrollBarWidth;
			HorizontalScrollBarHeight = horizontalScrollBarHeight;
		}
	}
}
