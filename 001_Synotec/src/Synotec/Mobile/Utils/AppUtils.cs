/*
 * Static helpers for the mobile UI. They provide a shared random source, a dispose call that
 * tolerates null, sorting a drag into horizontal, vertical or diagonal by the ratio of its x and y
 * extents, rules for whether an icon may be recoloured based on its name and the current icon set,
 * and arithmetic that scales watermark sizes to an image. The methods do not depend on each other,
 * and the only shared state is the public Random field.
 */
using System;
using Synotec.Mobile.Utils;
using ServiceStack;
using NRosa.Core.Model;
using Synotec.Mobile.Models;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Synotec.Common.Utils;

namespace Synotec.Mobile.Utils
{
	public static class AppUtils
	{
		/// <summary>
		/// Seeded from a fresh GUID's hash, so separate runs do not begin with the same seed.
		/// </summary>
		public static Random Random = new Random(Guid.NewGuid().GetHashCode());

		public static void DisposeIfNotNull(this IDisposable disposable)
		{
			if (disposable != null)
			{
				disposable.Dispose();
			}
		}

		public static StretchTransform GetStretchTransform(double x1, double x2, double y1, double y2)
		{
			var xRange = Math.Abs(x1 - x2);
			var yRange = Math.Abs(y1 - y2);
			// Example: x from 0 to 300 and y from 0 to 100 gives a ratio of 3, which is
			// Horizontal. If y1 equals y2 the ratio is Infinity, which is also Horizontal. If both
			// ranges are zero the ratio is NaN, which fails both tests and falls through to
			// Diagonal.
			var ratio = xRange / yRange;

			// Detecting a horizontal or vertical stretch - from a mouse to touch transform where y coords increase down the screen
			if (ratio > 1.5)
				return StretchTransform.Horizontal;
			if (ratio < 0.5)
				return StretchTransform.Vertical;
			return StretchTransform.Diagonal;
		}

		public static bool IsCustomProviderIcon(Provider provider, string iconName)
		{
			if (provider == null || !iconName.HasValue()) return false;
			// The icon counts as custom only if a configured icon has the same name, ignoring
			// case, and its path contains "Provider/" followed by this provider's id.
			return provider?.Config?.CustomIcons?.Any(i => i.Name.FastEqualsIgnoreCase(iconName) && i.Path.Contains("Provider/" + provider.Id)) ?? false;
		}
		public static bool CanColorIcon(string iconName, bool isOverrideColour)
		{
			// With the override flag set, any icon whose name starts with "Anno", other than
			// "Announce" itself, can be coloured regardless of the icon set.
			if (isOverrideColour && iconName != null && iconName.StartsWith("Anno") && iconName != "Announce") return true;
			return AppConfig.CurrentIconSetIsSolid && iconName != null
			       && !iconName.StartsWith("Checkbox")
			       && !iconName.StartsWith("Loading")
			       && !iconName.StartsWith("NotFound")
				   && (!iconName.StartsWith("Anno") || (iconName == "Announce"));
		}
		public static string TextColorForBackground(string rgbHex)
		{
			return rgbHex.IsLightColor() ? AppConfig.Styles.Color_TextDark : "#FFFFFF";
		}
		/// <summary>
		/// Example: an image 1600 high with value 20 gives 1600 × (20 / 800) = 40.
		/// </summary>
		public static int GetScaledWatermarkValue(int imageHeight, double value)
		{
			// based on an iPhone height default image
			return (int)Math.Round(imageHeight * (value / 800d), 0);
		}
		/// <summary>
		/// Example: a 300×400 image has a diagonal of 500, so a percentage of 0.1 gives 50. The
		/// result is truncated, not rounded.
		/// </summary>
		public static int GetHypotenuseScaledWatermarkValue(int imageHeight, int imageWidth, double percentage)
		{
			return (int)(Math.Sqrt((imageWidth * imageWidth) + (imageHeight * imageHeight)) * percentage);
		}
	}
}
