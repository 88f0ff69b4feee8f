// Part of the stand-in for the Android platform API (no registry serves Mono.Android for .NET here).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace Android.Media
{
    /// <summary>
    /// EXIF tags of a JPEG file, read from and saved into the file itself (ExifJpeg). Other image files have no
    /// tags here, and saving them fails as on Android.
    /// </summary>
    public class ExifInterface : Java.Lang.Object
    {
        public const string TagOrientation = "Orientation";
        public const int OrientationRotate90 = 6;
        public const int OrientationRotate180 = 3;
        public const int OrientationRotate270 = 8;

        readonly string filename;
        readonly bool isJpeg;
        readonly Dictionary<string, string> attributes = new Dictionary<string, string>();
        readonly List<ExifJpeg.RawEntry> raw = new List<ExifJpeg.RawEntry>();

        public ExifInterface(string filename)
        {
            if (filename == null)
                throw new ArgumentNullException(nameof(filename));
            if (!File.Exists(filename))
                throw new Java.IO.FileNotFoundException(filename + " (No such file or directory)");
            this.filename = filename;
            var data = File.ReadAllBytes(filename);
            isJpeg = ExifJpeg.IsJpeg(data);
            if (isJpeg)
                ExifJpeg.Read(data, attributes, raw);
        }

        public string GetAttribute(string tag)
        {
            return tag != null && attributes.TryGetValue(tag, out var value) ? value : null;
        }

        /// <summary>The tag as a number (a rational is divided out); the default when it is missing, not a number or has several values.</summary>
        public double GetAttributeDouble(string tag, double defaultValue)
        {
            var value = GetAttribute(tag);
            if (value == null || value.Contains(','))
                return defaultValue;
            var nd = value.Split('/');
            if (nd.Length == 2)
            {
                if (double.TryParse(nd[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var n)
                    && double.TryParse(nd[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var d))
                    return n / d;
                return defaultValue;
            }
            return double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var x) ? x : defaultValue;
        }

        /// <summary>Sets a tag (null removes it). Tags without a name here, and values that don't fit the tag's format, are ignored.</summary>
        public void SetAttribute(string tag, string value)
        {
            var known = ExifTag.ByName(tag);
            if (known == null)
                return;
            if (value == null)
            {
                attributes.Remove(tag);
                return;
            }
            if (ExifJpeg.FromText(value, known.Format, out _) != null)
                attributes[tag] = value;
        }

        public void SaveAttributes()
        {
            if (!isJpeg)
                throw new Java.IO.IOException("ExifInterface only supports saving attributes on JPEG formats.");
            var data = File.ReadAllBytes(filename);
            File.WriteAllBytes(filename, ExifJpeg.Write(data, attributes, raw));
        }
    }
}
