// Part of the stand-in for the Android platform API (no registry serves Mono.Android for .NET here).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace Android.Media
{
    /// <summary>
    /// Reads and writes the EXIF block (APP1 "Exif") of a JPEG: the IFD0, Exif and GPS directories. Values of known
    /// tags become the text ExifInterface hands out (numbers joined by commas, rationals as "n/d"); other entries are
    /// kept as raw bytes and written back. The thumbnail directory is not kept.
    /// </summary>
    static class ExifJpeg
    {
        /// <summary>An entry of a tag ExifInterface has no name for, kept little-endian.</summary>
        public sealed class RawEntry
        {
            public int Ifd;
            public int Id;
            public int Format;
            public int Count;
            public byte[] Data;
        }

        const int TagExifPointer = 0x8769;
        const int TagGpsPointer = 0x8825;
        const int TagInteropPointer = 0xA005;
        static readonly byte[] ExifHeader = { (byte)'E', (byte)'x', (byte)'i', (byte)'f', 0, 0 };
        static readonly byte[] AsciiPrefix = { (byte)'A', (byte)'S', (byte)'C', (byte)'I', (byte)'I', 0, 0, 0 };

        static int FormatSize(int format)
        {
            switch (format)
            {
                case 1: case 2: case 6: case 7: return 1;
                case 3: case 8: return 2;
                case 4: case 9: case 11: return 4;
                case 5: case 10: case 12: return 8;
                default: return 0;
            }
        }

        public static bool IsJpeg(byte[] data) => data.Length >= 3 && data[0] == 0xFF && data[1] == 0xD8 && data[2] == 0xFF;

        /// <summary>The JPEG's segments before the image data: (start, total length incl. marker) of each.</summary>
        static List<(int Start, int Length, int Marker)> Segments(byte[] jpeg, out int rest)
        {
            var list = new List<(int, int, int)>();
            int pos = 2;
            rest = pos;
            while (pos + 4 <= jpeg.Length && jpeg[pos] == 0xFF)
            {
                int marker = jpeg[pos + 1];
                if (marker == 0xFF)
                {
                    pos++;
                    continue;
                }
                if (marker == 0xDA || marker == 0xD9)
                    break;
                int length = (jpeg[pos + 2] << 8) | jpeg[pos + 3];
                if (length < 2 || pos + 2 + length > jpeg.Length)
                    break;
                list.Add((pos, length + 2, marker));
                pos += length + 2;
            }
            rest = pos;
            return list;
        }

        static bool IsExifSegment(byte[] jpeg, (int Start, int Length, int Marker) s)
        {
            if (s.Marker != 0xE1 || s.Length < 4 + ExifHeader.Length)
                return false;
            for (int i = 0; i < ExifHeader.Length; i++)
                if (jpeg[s.Start + 4 + i] != ExifHeader[i])
                    return false;
            return true;
        }

        public static void Read(byte[] jpeg, Dictionary<string, string> attributes, List<RawEntry> raw)
        {
            foreach (var s in Segments(jpeg, out _))
            {
                if (!IsExifSegment(jpeg, s))
                    continue;
                int tiff = s.Start + 4 + ExifHeader.Length;
                int end = s.Start + s.Length;
                try
                {
                    ReadTiff(jpeg, tiff, end, attributes, raw);
                }
                catch (IndexOutOfRangeException)
                {
                    // A damaged block: what was read so far is kept.
                }
                return;
            }
        }

        static void ReadTiff(byte[] b, int tiff, int end, Dictionary<string, string> attributes, List<RawEntry> raw)
        {
            if (end - tiff < 8)
                return;
            bool little = b[tiff] == 'I';
            int U16(int at) => little ? b[at] | (b[at + 1] << 8) : (b[at] << 8) | b[at + 1];
            int U32(int at) => little ? b[at] | (b[at + 1] << 8) | (b[at + 2] << 16) | (b[at + 3] << 24) : (b[at] << 24) | (b[at + 1] << 16) | (b[at + 2] << 8) | b[at + 3];

            var pending = new Queue<(int Ifd, int Offset)>();
            var seen = new HashSet<int>();
            pending.Enqueue((ExifTag.Ifd0, U32(tiff + 4)));
            while (pending.Count > 0)
            {
                var (ifd, offset) = pending.Dequeue();
                int at = tiff + offset;
                if (offset <= 0 || at + 2 > end || !seen.Add(offset))
                    continue;
                int count = U16(at);
                for (int i = 0; i < count; i++)
                {
                    int e = at + 2 + 12 * i;
                    if (e + 12 > end)
                        break;
                    int id = U16(e), format = U16(e + 2), components = U32(e + 4);
                    int size = FormatSize(format) * components;
                    if (size <= 0 || components < 0)
                        continue;
                    int valueAt = size <= 4 ? e + 8 : tiff + U32(e + 8);
                    if (valueAt < tiff || valueAt + size > end)
                        continue;
                    if (ifd == ExifTag.Ifd0 && id == TagExifPointer)
                    {
                        pending.Enqueue((ExifTag.IfdExif, U32(valueAt)));
                        continue;
                    }
                    if (ifd == ExifTag.Ifd0 && id == TagGpsPointer)
                    {
                        pending.Enqueue((ExifTag.IfdGps, U32(valueAt)));
                        continue;
                    }
                    // The interoperability directory is skipped: its pointer is neither followed
                    // nor kept, so its tags can't be read here and are gone after a save.
                    // Android's ExifInterface reads that directory's tags.
                    if (id == TagInteropPointer)
                        continue;
                    var data = new byte[size];
                    Array.Copy(b, valueAt, data, 0, size);
                    if (!little)
                        SwapToLittle(data, format);
                    var tag = ExifTag.ById(ifd, id);
                    if (tag != null)
                        attributes[tag.Name] = ToText(data, format, components);
                    else
                        raw.Add(new RawEntry { Ifd = ifd, Id = id, Format = format, Count = components, Data = data });
                }
            }
        }

        static void SwapToLittle(byte[] data, int format)
        {
            int unit = format == 5 || format == 10 ? 4 : FormatSize(format);
            if (unit < 2)
                return;
            for (int i = 0; i + unit <= data.Length; i += unit)
                Array.Reverse(data, i, unit);
        }

        /// <summary>The value as ExifInterface.getAttribute gives it.</summary>
        static string ToText(byte[] d, int format, int count)
        {
            var sb = new StringBuilder();
            switch (format)
            {
                case 2:
                case 7:
                    int start = 0;
                    if (d.Length >= AsciiPrefix.Length)
                    {
                        start = AsciiPrefix.Length;
                        for (int i = 0; i < AsciiPrefix.Length; i++)
                            if (d[i] != AsciiPrefix[i])
                                start = 0;
                    }
                    for (int i = start; i < d.Length && d[i] != 0; i++)
                        sb.Append(d[i] >= 32 ? (char)d[i] : '?');
                    return sb.ToString();
                case 1:
                case 6:
                    if (d.Length == 1 && d[0] <= 1)
                        return ((char)('0' + d[0])).ToString();
                    return Encoding.ASCII.GetString(d);
            }
            for (int i = 0; i < count; i++)
            {
                if (i > 0)
                    sb.Append(',');
                switch (format)
                {
                    case 3: sb.Append(BitConverter.ToUInt16(d, i * 2)); break;
                    case 8: sb.Append(BitConverter.ToInt16(d, i * 2)); break;
                    case 4: sb.Append(BitConverter.ToUInt32(d, i * 4)); break;
                    case 9: sb.Append(BitConverter.ToInt32(d, i * 4)); break;
                    case 5: sb.Append(BitConverter.ToUInt32(d, i * 8)).Append('/').Append(BitConverter.ToUInt32(d, i * 8 + 4)); break;
                    case 10: sb.Append(BitConverter.ToInt32(d, i * 8)).Append('/').Append(BitConverter.ToInt32(d, i * 8 + 4)); break;
                    case 11: sb.Append(BitConverter.ToSingle(d, i * 4).ToString(CultureInfo.InvariantCulture)); break;
                    case 12: sb.Append(BitConverter.ToDouble(d, i * 8).ToString(CultureInfo.InvariantCulture)); break;
                }
            }
            return sb.ToString();
        }

        /// <summary>The value text in the tag's format, little-endian, or null when the text does not fit the format.</summary>
        public static byte[] FromText(string text, int format, out int count)
        {
            count = 0;
            switch (format)
            {
                case ExifTag.FormatAscii:
                case ExifTag.FormatUndefined:
                    var ascii = Encoding.ASCII.GetBytes(text + "\0");
                    count = ascii.Length;
                    return ascii;
                case ExifTag.FormatByte:
                    var bytes = text.Length == 1 && (text[0] == '0' || text[0] == '1') ? new[] { (byte)(text[0] - '0') } : Encoding.ASCII.GetBytes(text);
                    count = bytes.Length;
                    return bytes;
            }
            var parts = text.Split(',');
            var ms = new MemoryStream();
            foreach (var part in parts)
            {
                var p = part.Trim();
                if (format == ExifTag.FormatRational)
                {
                    var nd = p.Split('/');
                    if (nd.Length != 2 || !double.TryParse(nd[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var n)
                        || !double.TryParse(nd[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var dd) || n < 0 || dd < 0)
                        return null;
                    ms.Write(BitConverter.GetBytes((uint)n));
                    ms.Write(BitConverter.GetBytes((uint)dd));
                }
                else
                {
                    if (!long.TryParse(p, NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) || v < 0)
                        return null;
                    if (format == ExifTag.FormatShort)
                    {
                        if (v > ushort.MaxValue)
                            return null;
                        ms.Write(BitConverter.GetBytes((ushort)v));
                    }
                    else
                    {
                        if (v > uint.MaxValue)
                            return null;
                        ms.Write(BitConverter.GetBytes((uint)v));
                    }
                }
            }
            count = parts.Length;
            return ms.ToArray();
        }

        /// <summary>The JPEG with its EXIF block replaced by one holding these attributes and raw entries.</summary>
        public static byte[] Write(byte[] jpeg, Dictionary<string, string> attributes, List<RawEntry> raw)
        {
            var entries = new List<RawEntry>[3] { new List<RawEntry>(), new List<RawEntry>(), new List<RawEntry>() };
            foreach (var r in raw)
                entries[r.Ifd].Add(r);
            foreach (var pair in attributes)
            {
                var tag = ExifTag.ByName(pair.Key);
                if (tag == null)
                    continue;
                var data = FromText(pair.Value, tag.Format, out var count);
                if (data != null)
                    entries[tag.Ifd].Add(new RawEntry { Ifd = tag.Ifd, Id = tag.Id, Format = tag.Format, Count = count, Data = data });
            }
            var tiff = BuildTiff(entries);

            using (var output = new MemoryStream())
            {
                var segments = Segments(jpeg, out int rest);
                output.Write(jpeg, 0, 2);
                int index = 0;
                if (segments.Count > 0 && segments[0].Marker == 0xE0)
                {
                    output.Write(jpeg, segments[0].Start, segments[0].Length);
                    index = 1;
                }
                if (tiff != null)
                {
                    int length = 2 + ExifHeader.Length + tiff.Length;
                    output.WriteByte(0xFF);
                    output.WriteByte(0xE1);
                    output.WriteByte((byte)(length >> 8));
                    output.WriteByte((byte)length);
                    output.Write(ExifHeader);
                    output.Write(tiff);
                }
                for (; index < segments.Count; index++)
                    if (!IsExifSegment(jpeg, segments[index]))
                        output.Write(jpeg, segments[index].Start, segments[index].Length);
                output.Write(jpeg, rest, jpeg.Length - rest);
                return output.ToArray();
            }
        }

        /// <summary>A little-endian TIFF block: IFD0, then the Exif and GPS directories it points to. Null when there is nothing to write.</summary>
        static byte[] BuildTiff(List<RawEntry>[] entries)
        {
            if (entries[0].Count + entries[1].Count + entries[2].Count == 0)
                return null;
            var ifd0 = new List<RawEntry>(entries[0]);
            RawEntry exifPointer = null, gpsPointer = null;
            if (entries[1].Count > 0)
                ifd0.Add(exifPointer = new RawEntry { Id = TagExifPointer, Format = ExifTag.FormatLong, Count = 1, Data = new byte[4] });
            if (entries[2].Count > 0)
                ifd0.Add(gpsPointer = new RawEntry { Id = TagGpsPointer, Format = ExifTag.FormatLong, Count = 1, Data = new byte[4] });

            var dirs = new List<List<RawEntry>> { ifd0 };
            if (exifPointer != null)
                dirs.Add(entries[1]);
            if (gpsPointer != null)
                dirs.Add(entries[2]);
            foreach (var d in dirs)
                d.Sort((a, b) => a.Id.CompareTo(b.Id));

            var offsets = new int[dirs.Count];
            int pos = 8;
            for (int i = 0; i < dirs.Count; i++)
            {
                offsets[i] = pos;
                pos += DirectorySize(dirs[i]);
            }
            int next = 1;
            if (exifPointer != null)
                exifPointer.Data = BitConverter.GetBytes(offsets[next++]);
            if (gpsPointer != null)
                gpsPointer.Data = BitConverter.GetBytes(offsets[next]);

            var tiff = new byte[pos];
            // The saved block is always little-endian, even when the file was big-endian, whereas
            // Android's ExifInterface writes back in the byte order the file had.
            tiff[0] = (byte)'I';
            tiff[1] = (byte)'I';
            tiff[2] = 42;
            Array.Copy(BitConverter.GetBytes(8), 0, tiff, 4, 4);
            for (int i = 0; i < dirs.Count; i++)
                WriteDirectory(tiff, offsets[i], dirs[i]);
            return tiff;
        }

        static int DirectorySize(List<RawEntry> dir)
        {
            int size = 2 + 12 * dir.Count + 4;
            foreach (var e in dir)
                if (e.Data.Length > 4)
                    size += (e.Data.Length + 1) & ~1;
            return size;
        }

        static void WriteDirectory(byte[] tiff, int at, List<RawEntry> dir)
        {
            Array.Copy(BitConverter.GetBytes((ushort)dir.Count), 0, tiff, at, 2);
            int data = at + 2 + 12 * dir.Count + 4;
            for (int i = 0; i < dir.Count; i++)
            {
                var e = dir[i];
                int entry = at + 2 + 12 * i;
                Array.Copy(BitConverter.GetBytes((ushort)e.Id), 0, tiff, entry, 2);
                Array.Copy(BitConverter.GetBytes((ushort)e.Format), 0, tiff, entry + 2, 2);
                Array.Copy(BitConverter.GetBytes(e.Count), 0, tiff, entry + 4, 4);
                if (e.Data.Length <= 4)
                    Array.Copy(e.Data, 0, tiff, entry + 8, e.Data.Length);
                else
                {
                    Array.Copy(BitConverter.GetBytes(data), 0, tiff, entry + 8, 4);
                    Array.Copy(e.Data, 0, tiff, data, e.Data.Length);
                    data += (e.Data.Length + 1) & ~1;
                }
            }
        }
    }
}
