using System;
using System.Collections.Generic;
using Android.Graphics;
using Synotec.Common.Utils;
using Synotec.Mobile;
using Synotec.Mobile.Utils;
using Stream = System.IO.Stream;
using Path = System.IO.Path;
using File = System.IO.File;
using Synotec.Common.ServiceModel.Screens;
using Synotec.Mobile.Workers;
using Android.Graphics.Drawables;
using Android.Content;
using System.Drawing;
using Color = Android.Graphics.Color;
using Exception = System.Exception;

namespace SyneLix.Utils
{
    public static class DroidImageLoader
    {
		private const int MAXCACHEBYTES = 2097152; // 2MB = 2*1024*1024

		private static LRUCache<string, Bitmap> iconCache = new LRUCache<string, Bitmap>(100, MAXCACHEBYTES, Sizer);

		/// <summary>
		/// Returns an estimated byte cost for the cache budget. A disposed bitmap counts as 0, so
		/// its entry no longer uses up space.
		/// </summary>
		private static int Sizer(Bitmap img)
		{
			try
			{
				return img.Height * img.Width * 3;  // Assuming 24bit color
			}
			catch (ObjectDisposedException)
			{ }
			return 0;
		}

		public static int[] FastImageSize(string filePath)
		{
			var options = new BitmapFactory.Options();
			// Only the header is decoded and no pixels are allocated, so the returned bitmap stays
			// null and the size is read from OutWidth and OutHeight.
			options.InJustDecodeBounds = true;
			if (FileLoader.IsAsset(filePath))
			{
				// Asset paths are looked up as drawable resources by file name without extension.
				// A name missing from ResourceDrawableIds throws.
				var filename = Path.GetFileNameWithoutExtension(filePath);
				var img = BitmapFactory.DecodeResource(((Context)DroidUtils.CurrentActivity).Resources, DroidUtils.ResourceDrawableIds[filename], options);
			}
			else
			{
				var img = BitmapFactory.DecodeFile(filePath, options);
			}
			// Pixel sizes are converted to dps, so a 300x150 picture comes back as dp values and
			// not raw pixels.
			return new int[] { DroidUtils.ToDps(options.OutWidth), DroidUtils.ToDps(options.OutHeight) };
		}

		public static void RemoveFromIconCache(string iconName)
		{
			if (iconCache == null) return;
			iconCache.Remove(iconName);
		}

		public static void Purge()
		{
			lock (iconCache)
			{
				iconCache.Purge();
			}
		}

		public static BitmapDrawable RequestImage(string url)
        {
			if (!url.HasValue()) return null;
			
			var realpath = FileLoader.RequestFilePath(url);
			// FileLoader reports state through the sentinel strings "FAILED" and "DOWNLOADING", so
			// these checks must come before the empty check and before any file access.
			if (realpath == "FAILED")                     // There's been an error - show an error instead
				return GetIconImage(SystemIcon.NotFound);
			else if (realpath == "DOWNLOADING")              // It's being downloaded and we're waiting for it - just display the spinner.
				return GetIconImage(SystemIcon.Loading);
			else if (string.IsNullOrEmpty(realpath))
				return null;

			// The picture is decoded at most at screen width, which limits memory for large files.
			var btitmap = DroidUtils.LoadAndResizeBitmap(realpath, DroidUtils.Dps(AppConfig.DeviceInfo.ScreenWidth));
			return new BitmapDrawable(btitmap);
        }


		/// <summary>
		/// Return an image as a BitmapDrawable. It will cache the images as a LRUCache for speed up on the next call.
		/// </summary>
		/// <param name="icon">SystemIcon Name</param>
		/// <param name="noCache">Disable icon cache</param>
		public static BitmapDrawable GetIconImage(SystemIcon icon, bool noCache = false, Color? overrideColor = null)
        {
			return GetIconImage(icon.ToString(), noCache, overrideColor);
		}

		/// <summary>
		/// Return an image as a BitmapDrawable. It will cache the images as a LRUCache for speed up on the next call.
		/// </summary>
		/// <param name="iconName">SystemIcon Name</param>
		/// <param name="noCache">Disable icon cache</param>
		public static BitmapDrawable GetIconImage(string iconName, bool noCache = false, Color? tint = null)
		{
			// An empty name falls back to the Form icon.
			if (string.IsNullOrEmpty(iconName)) iconName = SystemIcon.Form.ToString();

			Bitmap btitmap = null;
			if (!noCache) lock (iconCache) btitmap = iconCache[iconName];

			if (btitmap == null)
			{
				string customIconRealPath = FileLoader.GetCustomIconPathIfExists(iconName);
				if (customIconRealPath != null)
				{
					btitmap = BitmapFactory.DecodeFile(customIconRealPath);
				}
				else
				{
					// An unknown name falls back to the Form icon. If Form is itself missing, this
					// recursion never ends.
					if (!DroidUtils.ResourceDrawableIds.ContainsKey(iconName)) return GetIconImage(SystemIcon.Form);
					var rId = DroidUtils.ResourceDrawableIds[iconName];
					btitmap = BitmapFactory.DecodeResource(DroidUtils.ApplicationContext.Resources, rId);
				}
				if (btitmap == null) return null;
				// Only successful decodes are cached, so a failed load is retried on the next
				// call.
				if (!noCache) lock (iconCache) iconCache[iconName] = btitmap;
			}

			// Create the bitmap object
			var bitmapDrawable = new BitmapDrawable(btitmap);
			if (AppUtils.CanColorIcon(iconName, tint.HasValue))
			{
				bitmapDrawable.ApplyIconColor(tint);
			}
			return bitmapDrawable;
		}

		public static void ApplyIconColor(this Drawable drawable, Color? overrideColor = null)
        {
			if (drawable == null) return;
			if (string.IsNullOrEmpty(AppConfig.CurrentIconColor) && !overrideColor.HasValue) return;

			var color = overrideColor ?? DroidUtils.ToColor(AppConfig.CurrentIconColor);
			// Transparent counts as "no tint" and leaves the drawable unchanged.
			if (color == Color.Transparent) return;
			drawable.SetColorFilter(color, PorterDuff.Mode.SrcAtop);
		}
	}
}
