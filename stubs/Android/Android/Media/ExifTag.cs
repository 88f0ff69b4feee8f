// Part of the stand-in for the Android platform API (no registry serves Mono.Android for .NET here).
using System.Collections.Generic;

namespace Android.Media
{
    /// <summary>The EXIF tags ExifInterface knows by name: where each lives (IFD0, Exif or GPS directory), its id and its data format.</summary>
    sealed class ExifTag
    {
        public const int Ifd0 = 0;
        public const int IfdExif = 1;
        public const int IfdGps = 2;

        public const int FormatByte = 1;
        public const int FormatAscii = 2;
        public const int FormatShort = 3;
        public const int FormatLong = 4;
        public const int FormatRational = 5;
        public const int FormatUndefined = 7;

        ExifTag(string name, int ifd, int id, int format)
        {
            Name = name;
            Ifd = ifd;
            Id = id;
            Format = format;
        }

        public string Name { get; }

        public int Ifd { get; }

        public int Id { get; }

        public int Format { get; }

        /// <summary>
        /// Android's ExifInterface knows many more tags than these, such as the thumbnail and
        /// interoperability ones. Any name or id not listed here gives null from ByName and ById.
        /// </summary>
        public static readonly IReadOnlyList<ExifTag> All = new[]
        {
            new ExifTag("ImageWidth", Ifd0, 0x0100, FormatLong),
            new ExifTag("ImageLength", Ifd0, 0x0101, FormatLong),
            new ExifTag("ImageDescription", Ifd0, 0x010E, FormatAscii),
            new ExifTag("Make", Ifd0, 0x010F, FormatAscii),
            new ExifTag("Model", Ifd0, 0x0110, FormatAscii),
            new ExifTag("Orientation", Ifd0, 0x0112, FormatShort),
            new ExifTag("XResolution", Ifd0, 0x011A, FormatRational),
            new ExifTag("YResolution", Ifd0, 0x011B, FormatRational),
            new ExifTag("ResolutionUnit", Ifd0, 0x0128, FormatShort),
            new ExifTag("Software", Ifd0, 0x0131, FormatAscii),
            new ExifTag("DateTime", Ifd0, 0x0132, FormatAscii),
            new ExifTag("Artist", Ifd0, 0x013B, FormatAscii),
            new ExifTag("Copyright", Ifd0, 0x8298, FormatAscii),
            new ExifTag("ExposureTime", IfdExif, 0x829A, FormatRational),
            new ExifTag("FNumber", IfdExif, 0x829D, FormatRational),
            new ExifTag("ISOSpeedRatings", IfdExif, 0x8827, FormatShort),
            new ExifTag("DateTimeOriginal", IfdExif, 0x9003, FormatAscii),
            new ExifTag("DateTimeDigitized", IfdExif, 0x9004, FormatAscii),
            new ExifTag("Flash", IfdExif, 0x9209, FormatShort),
            new ExifTag("FocalLength", IfdExif, 0x920A, FormatRational),
            new ExifTag("UserComment", IfdExif, 0x9286, FormatUndefined),
            new ExifTag("SubSecTime", IfdExif, 0x9290, FormatAscii),
            new ExifTag("PixelXDimension", IfdExif, 0xA002, FormatLong),
            new ExifTag("PixelYDimension", IfdExif, 0xA003, FormatLong),
            new ExifTag("WhiteBalance", IfdExif, 0xA403, FormatShort),
            new ExifTag("GPSVersionID", IfdGps, 0x0000, FormatByte),
            new ExifTag("GPSLatitudeRef", IfdGps, 0x0001, FormatAscii),
            new ExifTag("GPSLatitude", IfdGps, 0x0002, FormatRational),
            new ExifTag("GPSLongitudeRef", IfdGps, 0x0003, FormatAscii),
            new ExifTag("GPSLongitude", IfdGps, 0x0004, FormatRational),
            new ExifTag("GPSAltitudeRef", IfdGps, 0x0005, FormatByte),
            new ExifTag("GPSAltitude", IfdGps, 0x0006, FormatRational),
            new ExifTag("GPSTimeStamp", IfdGps, 0x0007, FormatRational),
            new ExifTag("GPSSpeedRef", IfdGps, 0x000C, FormatAscii),
            new ExifTag("GPSSpeed", IfdGps, 0x000D, FormatRational),
            new ExifTag("GPSTrackRef", IfdGps, 0x000E, FormatAscii),
            new ExifTag("GPSTrack", IfdGps, 0x000F, FormatRational),
            new ExifTag("GPSImgDirectionRef", IfdGps, 0x0010, FormatAscii),
            new ExifTag("GPSImgDirection", IfdGps, 0x0011, FormatRational),
            new ExifTag("GPSMapDatum", IfdGps, 0x0012, FormatAscii),
            new ExifTag("GPSProcessingMethod", IfdGps, 0x001B, FormatUndefined),
            new ExifTag("GPSDateStamp", IfdGps, 0x001D, FormatAscii),
        };

        static readonly Dictionary<string, ExifTag> byName = new Dictionary<string, ExifTag>();
        static readonly Dictionary<(int, int), ExifTag> byId = new Dictionary<(int, int), ExifTag>();

        static ExifTag()
        {
            foreach (var t in All)
            {
                byName[t.Name] = t;
                byId[(t.Ifd, t.Id)] = t;
            }
        }

        public static ExifTag ByName(string name) => name != null && byName.TryGetValue(name, out var t) ? t : null;

        public static ExifTag ById(int ifd, int id) => byId.TryGetValue((ifd, id), out var t) ? t : null;
    }
}
