using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using ServiceStack;
using NRosa.Core.Model.Utils;

namespace Synotec.Common.Utils
{
    /// <summary>
    /// Helpers shared by the app and the form engine: null-safe string, number, date, URL, file
    /// name and collection extensions, plus the cultures used to read and write values. The
    /// members that hand on to the form engine and the data-source model are at the end of the class.
    /// </summary>
    public static class SharedUtils
    {
        /// <summary>
        /// Culture for stored and exchanged values (answers, coordinates, formulas): always a dot
        /// as the decimal separator.
        /// </summary>
        public static CultureInfo FormatCulture => CultureInfo.InvariantCulture;

        /// <summary>
        /// Culture for values shown to the user.
        /// </summary>
        public static CultureInfo CurrentCulture => CultureInfo.CurrentCulture;

        /// <summary>
        /// File extension (no dot) to MIME type. Where several extensions share a type, the
        /// preferred one comes first, so a lookup by type finds it (image/jpeg gives "jpg").
        /// </summary>
        public static readonly Dictionary<string, string> MimeTypes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "jpg", "image/jpeg" },
            { "jpeg", "image/jpeg" },
            { "png", "image/png" },
            { "gif", "image/gif" },
            { "bmp", "image/bmp" },
            { "webp", "image/webp" },
            { "heic", "image/heic" },
            { "heif", "image/heif" },
            { "tif", "image/tiff" },
            { "tiff", "image/tiff" },
            { "svg", "image/svg+xml" },
            { "ico", "image/x-icon" },
            { "mp4", "video/mp4" },
            { "m4v", "video/x-m4v" },
            { "mov", "video/quicktime" },
            { "3gp", "video/3gpp" },
            { "avi", "video/x-msvideo" },
            { "mkv", "video/x-matroska" },
            { "webm", "video/webm" },
            { "wmv", "video/x-ms-wmv" },
            { "mpeg", "video/mpeg" },
            { "mpg", "video/mpeg" },
            { "mp3", "audio/mpeg" },
            { "m4a", "audio/mp4" },
            { "aac", "audio/aac" },
            { "wav", "audio/wav" },
            { "ogg", "audio/ogg" },
            { "amr", "audio/amr" },
            { "pdf", "application/pdf" },
            { "doc", "application/msword" },
            { "docx", "application/vnd.openxmlformats-officedocument.wordprocessingml.document" },
            { "xls", "application/vnd.ms-excel" },
            { "xlsx", "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet" },
            { "ppt", "application/vnd.ms-powerpoint" },
            { "pptx", "application/vnd.openxmlformats-officedocument.presentationml.presentation" },
            { "odt", "application/vnd.oasis.opendocument.text" },
            { "ods", "application/vnd.oasis.opendocument.spreadsheet" },
            { "rtf", "application/rtf" },
            { "txt", "text/plain" },
            { "csv", "text/csv" },
            { "html", "text/html" },
            { "htm", "text/html" },
            { "css", "text/css" },
            { "js", "application/javascript" },
            { "json", "application/json" },
            { "xml", "application/xml" },
            { "zip", "application/zip" },
        };

        const string DEFAULT_MIME_TYPE = "application/octet-stream";
        const string NUMERIC_CHARS = "0123456789";
        const string ALPHANUMERIC_CHARS = "abcdefghijklmnopqrstuvwxyz0123456789";
        const string MEDIA_NAME_DATE_FORMAT = "yyMMddHHmmssffffff";
        const string MEDIA_NAME_SHORT_DATE_FORMAT = "yyMMddHHmmss";

        static readonly Regex UnicodeSequenceRegex = new Regex(@"\\u([0-9a-fA-F]{4})", RegexOptions.Compiled | RegexOptions.CultureInvariant);
        static readonly Regex MediaDateRegex = new Regex(@"(?<!\d)(\d{18}|\d{12})(?!\d)", RegexOptions.Compiled | RegexOptions.CultureInvariant);
        static readonly Regex FormatPlaceholderRegex = new Regex(@"\{(\d+)(?:[,:][^{}]*)?\}", RegexOptions.Compiled | RegexOptions.CultureInvariant);
        // A namespace-qualified name such as Synotec.Mobile.Models.FormEntry keeps only its last
        // part; the lookbehind leaves host names such as app.synotec.com alone.
        static readonly Regex SynotecNamespaceRegex = new Regex(@"(?<![\w./@-])Synotec(?:\.[A-Za-z_]\w*)*\.(?=[A-Za-z_])", RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        static readonly Regex SynotecWordRegex = new Regex(@"(?<![\w./@-])Synotec(?![\w.-])", RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        static readonly Regex MultipleSpacesRegex = new Regex(@" {2,}", RegexOptions.Compiled);

        #region Strings

        public static bool HasValue(this string value)
        {
            return !string.IsNullOrEmpty(value);
        }

        /// <summary>
        /// Same as HasValue; kept for callers that use this name.
        /// </summary>
        public static bool SharedHasValue(this string value)
        {
            return HasValue(value);
        }

        public static bool HasValue(this Guid value)
        {
            return value != Guid.Empty;
        }

        /// <summary>
        /// Ordinal, case-insensitive equality. Two nulls are equal, a null and a string are not.
        /// With trim set, surrounding white space is ignored on both sides.
        /// </summary>
        public static bool FastEqualsIgnoreCase(this string value, string other, bool trim = true)
        {
            if (value == null || other == null)
                return value == null && other == null;

            if (trim)
            {
                value = value.Trim();
                other = other.Trim();
            }

            return value.Length == other.Length && string.Equals(value, other, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Ordinal equality that accepts nulls on either side.
        /// </summary>
        public static bool SafeEquals(string value, string other)
        {
            return string.Equals(value, other, StringComparison.Ordinal);
        }

        public static bool ContainsIgnoreCase(this string value, string search)
        {
            if (value == null || search == null)
                return false;

            return value.IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        public static bool InIgnoreCase(this string value, params string[] values)
        {
            if (values == null)
                return false;

            return values.Any(v => string.Equals(value, v, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Lower case (invariant); null stays null. Callers that use the extension form get
        /// ServiceStack's ToLowerSafe, which does the same.
        /// </summary>
        public static string ToLowerSafe(string value)
        {
            return value?.ToLowerInvariant();
        }

        /// <summary>
        /// Upper case (invariant); null stays null.
        /// </summary>
        public static string ToUpperSafe(string value)
        {
            return value?.ToUpperInvariant();
        }

        /// <summary>
        /// Substring that never throws: the start and the length are clamped to the string, so
        /// ("abc", 1, 10) gives "bc" and ("abc", 5) gives "". Null gives "".
        /// </summary>
        public static string SubstringSafe(this string value, int startIndex, int length = int.MaxValue)
        {
            if (string.IsNullOrEmpty(value))
                return string.Empty;

            if (startIndex < 0)
                startIndex = 0;
            if (startIndex >= value.Length || length <= 0)
                return string.Empty;

            length = Math.Min(length, value.Length - startIndex);
            return value.Substring(startIndex, length);
        }

        /// <summary>
        /// Index just past the first occurrence of find (ignoring case), or -1 when it is absent.
        /// </summary>
        public static int IndexAfter(string value, string find)
        {
            if (value == null || string.IsNullOrEmpty(find))
                return -1;

            var idx = value.IndexOf(find, StringComparison.OrdinalIgnoreCase);
            return idx < 0 ? -1 : idx + find.Length;
        }

        /// <summary>
        /// string.Format that never throws. When the format and the arguments do not match, the
        /// placeholders that have an argument are filled and the others are left as written.
        /// Values are written with FormatCulture.
        /// </summary>
        public static string FormatSafe(this string format, params object[] args)
        {
            if (format == null)
                return string.Empty;
            if (args == null || args.Length == 0)
                return format;

            try
            {
                return string.Format(FormatCulture, format, args);
            }
            catch (FormatException)
            {
                return FormatPlaceholderRegex.Replace(format, m =>
                {
                    var idx = int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
                    if (idx >= args.Length)
                        return m.Value;
                    try
                    {
                        return string.Format(FormatCulture, "{0" + m.Value.Substring(m.Groups[1].Length + 1), args[idx]);
                    }
                    catch (FormatException)
                    {
                        return Convert.ToString(args[idx], FormatCulture);
                    }
                });
            }
        }

        /// <summary>
        /// Turns \uXXXX escape sequences into the characters they stand for.
        /// </summary>
        public static string DecodeUnicodeSequences(this string value)
        {
            if (string.IsNullOrEmpty(value) || value.IndexOf("\\u", StringComparison.Ordinal) < 0)
                return value;

            return UnicodeSequenceRegex.Replace(value, m => ((char)int.Parse(m.Groups[1].Value, NumberStyles.HexNumber, CultureInfo.InvariantCulture)).ToString());
        }

        /// <summary>
        /// Removes the product's name from text shown to users: a namespace-qualified type name
        /// keeps only the type name, and the word itself is dropped.
        /// </summary>
        public static string StripSynotecMentions(this string value)
        {
            if (string.IsNullOrEmpty(value))
                return value;

            var result = SynotecNamespaceRegex.Replace(value, string.Empty);
            result = SynotecWordRegex.Replace(result, string.Empty);
            return MultipleSpacesRegex.Replace(result, " ").Trim();
        }

        /// <summary>
        /// Undoes one kind of quote escaping found in form attributes: a backslash escape (\' or
        /// \") or an HTML entity (&amp;#39;, &amp;apos;, &amp;quot;, &amp;#34;).
        /// </summary>
        public static string Unescape(this string value, StringEscapeType escapeType)
        {
            if (string.IsNullOrEmpty(value))
                return value;

            switch (escapeType)
            {
                case StringEscapeType.SingleQuote:
                    return value.Replace("\\'", "'").Replace("&#39;", "'").Replace("&apos;", "'");
                case StringEscapeType.DoubleQuote:
                    return value.Replace("\\\"", "\"").Replace("&#34;", "\"").Replace("&quot;", "\"");
                default:
                    return value;
            }
        }

        /// <summary>
        /// Makes a JSON text safe to send: control characters (such as new lines from answers)
        /// that sit inside string literals are written as escapes. Valid JSON is left unchanged.
        /// </summary>
        public static string EscapeJson(this string json)
        {
            if (string.IsNullOrEmpty(json))
                return json;

            var sb = new StringBuilder(json.Length + 16);
            var inString = false;
            var escaped = false;
            foreach (var c in json)
            {
                if (!inString)
                {
                    if (c == '"')
                        inString = true;
                    sb.Append(c);
                    continue;
                }

                if (escaped)
                {
                    escaped = false;
                    sb.Append(c);
                    continue;
                }

                switch (c)
                {
                    case '\\':
                        escaped = true;
                        sb.Append(c);
                        break;
                    case '"':
                        inString = false;
                        sb.Append(c);
                        break;
                    case '\n':
                        sb.Append("\\n");
                        break;
                    case '\r':
                        sb.Append("\\r");
                        break;
                    case '\t':
                        sb.Append("\\t");
                        break;
                    case '\b':
                        sb.Append("\\b");
                        break;
                    case '\f':
                        sb.Append("\\f");
                        break;
                    default:
                        if (c < ' ')
                            sb.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                        else
                            sb.Append(c);
                        break;
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Literal "\n" sequences and Windows line ends in stored text become plain new lines.
        /// </summary>
        public static string ConvertNewLines(this string value)
        {
            if (string.IsNullOrEmpty(value))
                return value;

            return value.Replace("\r\n", "\n").Replace("\\r\\n", "\n").Replace("\\n", "\n");
        }

        /// <summary>
        /// Keeps the digits of a phone number, and a leading '+'. Gives "0" when there are no
        /// digits.
        /// </summary>
        public static string ExtractPhone(this string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return "0";

            var text = value.Trim();
            if (text.StartsWith("tel:", StringComparison.OrdinalIgnoreCase))
                text = text.Substring(4);

            var sb = new StringBuilder();
            foreach (var c in text)
            {
                if (c >= '0' && c <= '9')
                    sb.Append(c);
                else if (c == '+' && sb.Length == 0)
                    sb.Append(c);
            }

            return sb.ToString().TrimStart('+').Length == 0 ? "0" : sb.ToString();
        }

        /// <summary>
        /// Random code of the given length: digits only when numeric, otherwise lower-case letters
        /// and digits.
        /// </summary>
        public static string GenerateRandomCode(int length, bool numeric)
        {
            if (length <= 0)
                return string.Empty;

            var chars = numeric ? NUMERIC_CHARS : ALPHANUMERIC_CHARS;
            return RandomNumberGenerator.GetString(chars, length);
        }

        /// <summary>
        /// Lower-case hex MD5 of the UTF-8 text.
        /// </summary>
        public static string MD5(this string value)
        {
            var hash = System.Security.Cryptography.MD5.HashData(Encoding.UTF8.GetBytes(value ?? string.Empty));
            return Convert.ToHexStringLower(hash);
        }

        #endregion

        #region Number, bool and Guid parsing

        public static double? ToDoubleOrNull(this string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return null;

            if (double.TryParse(value.Trim(), NumberStyles.Float | NumberStyles.AllowThousands, FormatCulture, out var result))
                return result;
            return null;
        }

        /// <summary>
        /// Reads a number written with FormatCulture, then with the user's culture; gives
        /// defaultValue when neither works.
        /// </summary>
        public static double ParseDoubleSafe(this string value, double defaultValue = 0)
        {
            if (string.IsNullOrWhiteSpace(value))
                return defaultValue;

            var text = value.Trim();
            if (double.TryParse(text, NumberStyles.Float | NumberStyles.AllowThousands, FormatCulture, out var result))
                return result;
            if (double.TryParse(text, NumberStyles.Float | NumberStyles.AllowThousands, CurrentCulture, out result))
                return result;
            return defaultValue;
        }

        public static int? ToIntOrNull(this string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return null;

            if (int.TryParse(value.Trim(), NumberStyles.Integer, FormatCulture, out var result))
                return result;
            return null;
        }

        public static int ParseIntSafe(this string value, int defaultValue = 0)
        {
            return ToIntOrNull(value) ?? defaultValue;
        }

        public static Guid? ToGuidOrNull(this string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return null;

            if (Guid.TryParse(value.Trim(), out var result))
                return result;
            return null;
        }

        /// <summary>
        /// "true"/"false" in any case, and also 1/0, yes/no, y/n; anything else gives null.
        /// </summary>
        public static bool? ToBoolOrNull(this string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return null;

            var text = value.Trim();
            if (bool.TryParse(text, out var result))
                return result;
            if (text == "1" || text.Equals("yes", StringComparison.OrdinalIgnoreCase) || text.Equals("y", StringComparison.OrdinalIgnoreCase))
                return true;
            if (text == "0" || text.Equals("no", StringComparison.OrdinalIgnoreCase) || text.Equals("n", StringComparison.OrdinalIgnoreCase))
                return false;
            return null;
        }

        public static bool IsTrue(this bool? value)
        {
            return value == true;
        }

        /// <summary>
        /// Column index written inside this[...]: a number gives that index, anything else -1.
        /// </summary>
        public static int ParseIndex(string value)
        {
            if (int.TryParse(value?.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var idx))
                return idx;
            return -1;
        }

        public static double MeterToFoot(double meters)
        {
            return meters * 3.28084;
        }

        public static float MetersToMiles(this float meters)
        {
            return meters / 1609.344f;
        }

        /// <summary>
        /// Byte count as text for lists, e.g. 532 B, 14.2 KB, 3.5 MB.
        /// </summary>
        public static string ToFileSizeText(this long bytes)
        {
            string[] units = { "B", "KB", "MB", "GB", "TB" };
            double size = bytes;
            var unit = 0;
            while (Math.Abs(size) >= 1024 && unit < units.Length - 1)
            {
                size /= 1024;
                unit++;
            }

            return unit == 0
                ? $"{bytes} {units[0]}"
                : $"{size.ToString("0.#", CurrentCulture)} {units[unit]}";
        }

        #endregion

        #region Enums and generic values

        public static bool In<T>(this T value, params T[] values)
        {
            return values != null && values.Contains(value);
        }

        public static bool In<T>(this T value, IEnumerable<T> values)
        {
            return values != null && values.Contains(value);
        }

        /// <summary>
        /// True for the JSON body formats, raw or not.
        /// </summary>
        public static bool IsJson(this RESTFormat format)
        {
            return format == RESTFormat.Json || format == RESTFormat.RawJson;
        }

        /// <summary>
        /// Copy with no shared references, made by writing the object to JSV and reading it back.
        /// </summary>
        public static T DeepClone<T>(this T value)
        {
            if (value == null)
                return default;

            return value.ToJsv().FromJsv<T>();
        }

        #endregion

        #region Collections

        public static bool HasValues<T>(this IEnumerable<T> values)
        {
            return values != null && values.Any();
        }

        public static bool IsEmpty<T>(this ICollection<T> values)
        {
            return values == null || values.Count == 0;
        }

        public static bool ContainsAll<T>(this IEnumerable<T> values, IEnumerable<T> items)
        {
            if (items == null)
                return true;
            if (values == null)
                return !items.Any();

            var set = values as ISet<T> ?? new HashSet<T>(values);
            return items.All(set.Contains);
        }

        public static void AddRangeIfNotExists<T>(this ICollection<T> list, IEnumerable<T> items)
        {
            if (list == null || items == null)
                return;

            foreach (var item in items)
            {
                if (!list.Contains(item))
                    list.Add(item);
            }
        }

        /// <summary>
        /// Pushes the item unless it is null (for example the result of a failed PopSafe).
        /// </summary>
        public static void PushSafe<T>(this Stack<T> stack, T item)
        {
            if (stack == null || item == null)
                return;

            stack.Push(item);
        }

        public static bool PopSafe<T>(this Stack<T> stack, out T item)
        {
            item = default;
            return stack != null && stack.TryPop(out item);
        }

        public static bool PeekSafe<T>(this Stack<T> stack, out T item)
        {
            item = default;
            return stack != null && stack.TryPeek(out item);
        }

        #endregion

        #region Dates

        /// <summary>
        /// Milliseconds since 1970-01-01 UTC. A value that is not UTC is taken as local time.
        /// </summary>
        public static long ToUnixTimeMilliseconds(this DateTime value)
        {
            return (long)(value.ToUniversalTime() - DateTime.UnixEpoch).TotalMilliseconds;
        }

        /// <summary>
        /// Capture time held in a media file name. Media files are named yyMMddHHmmssffffff plus
        /// the extension (signatures end in yyMMddHHmmss), optionally followed by '|' and geo data.
        /// Null when the name holds no such date.
        /// </summary>
        public static DateTime? GetMediaCreateDate(this string mediaValue)
        {
            var fileName = GetMediaFileName(mediaValue);
            if (!fileName.HasValue())
                return null;

            var name = Path.GetFileNameWithoutExtension(fileName);
            foreach (Match m in MediaDateRegex.Matches(name))
            {
                var format = m.Value.Length == 18 ? MEDIA_NAME_DATE_FORMAT : MEDIA_NAME_SHORT_DATE_FORMAT;
                if (DateTime.TryParseExact(m.Value, format, CultureInfo.InvariantCulture, DateTimeStyles.None, out var date))
                    return date;
            }

            return null;
        }

        #endregion

        #region Media values, files and URLs

        /// <summary>
        /// File part of a media answer "fileName|geo data".
        /// </summary>
        public static string GetMediaFileName(this string mediaValue)
        {
            if (string.IsNullOrEmpty(mediaValue))
                return string.Empty;

            return mediaValue.Split('|')[0];
        }

        /// <summary>
        /// Geo part of a media answer "fileName|geo data", or "" when there is none.
        /// </summary>
        public static string GetMediaGeo(this string mediaValue)
        {
            if (string.IsNullOrEmpty(mediaValue))
                return string.Empty;

            var parts = mediaValue.Split('|');
            return parts.Length > 1 ? parts[1] : string.Empty;
        }

        public static string StripQueryString(this string value)
        {
            if (string.IsNullOrEmpty(value))
                return value;

            var idx = value.IndexOf('?');
            return idx < 0 ? value : value.Substring(0, idx);
        }

        /// <summary>
        /// Replaces the characters the file system does not accept in a file name with '_'.
        /// </summary>
        public static string ToValidFileName(this string fileName)
        {
            if (string.IsNullOrEmpty(fileName))
                return fileName;

            var invalid = Path.GetInvalidFileNameChars();
            var chars = fileName.ToCharArray();
            for (var i = 0; i < chars.Length; i++)
            {
                if (Array.IndexOf(invalid, chars[i]) >= 0)
                    chars[i] = '_';
            }

            return new string(chars);
        }

        /// <summary>
        /// MIME type from the file extension (a query string is ignored), or
        /// application/octet-stream when the extension is unknown.
        /// </summary>
        public static string GetFileMimeType(string filePath)
        {
            var ext = Path.GetExtension(filePath.StripQueryString() ?? string.Empty).TrimStart('.');
            return ext.HasValue() && MimeTypes.TryGetValue(ext, out var mimeType) ? mimeType : DEFAULT_MIME_TYPE;
        }

        public static bool IsImageFile(this string filePath)
        {
            return GetFileMimeType(filePath).StartsWith("image/", StringComparison.Ordinal);
        }

        public static bool IsVideoFile(this string filePath)
        {
            return GetFileMimeType(filePath).StartsWith("video/", StringComparison.Ordinal);
        }

        public static bool IsJpegFile(this string filePath)
        {
            return GetFileMimeType(filePath) == "image/jpeg";
        }

        /// <summary>
        /// Absolute http or https URL with a host.
        /// </summary>
        public static bool IsValidUrl(this string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return false;

            return Uri.TryCreate(value.Trim(), UriKind.Absolute, out var uri)
                   && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps)
                   && !string.IsNullOrEmpty(uri.Host);
        }

        public static bool IsHttpUrl(this string value)
        {
            return value != null
                   && (value.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                       || value.StartsWith("https://", StringComparison.OrdinalIgnoreCase));
        }

        public static bool IsBlobUrl(string value)
        {
            return value != null && value.StartsWith("blob:", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// URL held in a value: either a plain URL or a link written by LINK() as "url|text".
        /// Null when the value holds no valid URL.
        /// </summary>
        public static string GetHyperlink(this string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return null;

            var url = value.Split('|')[0].Trim();
            return url.IsValidUrl() ? url : null;
        }

        /// <summary>
        /// The value's hyperlink when it points to an image file, otherwise null.
        /// </summary>
        public static string GetImageHyperlink(string value)
        {
            var url = GetHyperlink(value);
            return url != null && url.IsImageFile() ? url : null;
        }

        /// <summary>
        /// URL of an entry's media file on the site: {site}/entrymedia/{providerId}/{entryId}{fileName}.
        /// Without an entry id only the provider's prefix is returned, which is how a media URL is
        /// recognised; the entry id is followed directly by the file name.
        /// </summary>
        public static string GetEntryMediaUrl(string siteUrl, int providerId, Guid? entryId = null, string fileName = null)
        {
            var url = $"{(siteUrl ?? string.Empty).TrimEnd('/')}/entrymedia/{providerId.ToString(CultureInfo.InvariantCulture)}/";
            if (entryId == null)
                return url;

            return url + entryId.Value.ToString("D") + (fileName ?? string.Empty);
        }

        #endregion

        #region Xml

        /// <summary>
        /// Removes every namespace from the element and its descendants, in place, so that plain
        /// names match.
        /// </summary>
        public static void StripAllNamespaces(XElement root)
        {
            if (root == null)
                return;

            foreach (var element in root.DescendantsAndSelf())
            {
                element.Name = element.Name.LocalName;
                if (!element.HasAttributes)
                    continue;

                var attributes = element.Attributes()
                    .Where(a => !a.IsNamespaceDeclaration)
                    .GroupBy(a => a.Name.LocalName)
                    .Select(g => new XAttribute(g.Key, g.First().Value))
                    .ToList();
                element.ReplaceAttributes(attributes);
            }
        }

        public static string AttributeValueOrEmpty(this XElement element, XName name)
        {
            return element?.Attribute(name)?.Value ?? string.Empty;
        }

        #endregion

        #region Exceptions and http

        /// <summary>
        /// Full text for logs: type, message, stack trace and inner exceptions.
        /// </summary>
        public static string ToLogString(this Exception ex)
        {
            return ex?.ToString() ?? string.Empty;
        }

        /// <summary>
        /// True when the exception, or one it wraps, means the server could not be reached (no
        /// network, name not resolved, refused, timed out or the connection dropped), rather than
        /// an answer from the server.
        /// </summary>
        public static bool IsConnectionFailure(this Exception ex)
        {
            for (var e = ex; e != null; e = e.InnerException)
            {
                switch (e)
                {
                    case SocketException:
                    case TimeoutException:
                        return true;
                    case WebException we when we.Status is WebExceptionStatus.ConnectFailure
                        or WebExceptionStatus.NameResolutionFailure
                        or WebExceptionStatus.ProxyNameResolutionFailure
                        or WebExceptionStatus.ConnectionClosed
                        or WebExceptionStatus.ReceiveFailure
                        or WebExceptionStatus.SendFailure
                        or WebExceptionStatus.KeepAliveFailure
                        or WebExceptionStatus.PipelineFailure
                        or WebExceptionStatus.Timeout:
                        return true;
                    case HttpRequestException hre when hre.StatusCode == null
                        && hre.HttpRequestError is HttpRequestError.NameResolutionError
                            or HttpRequestError.ConnectionError
                            or HttpRequestError.ProxyTunnelError
                            or HttpRequestError.ResponseEnded:
                        return true;
                    case OperationCanceledException when e.InnerException is TimeoutException:
                        return true;
                    case AggregateException ae when ae.InnerExceptions.Any(IsConnectionFailure):
                        return true;
                }
            }

            return false;
        }

        extension(HttpResponseMessage response)
        {
            /// <summary>
            /// Media type of the response body, e.g. "image/png", or null when there is none.
            /// </summary>
            public string ContentType => response?.Content?.Headers?.ContentType?.MediaType;
        }

        #endregion

        /// <summary>
        /// Date text as the form engine reads it (DateHelper.ParseDateTime): yyyy-mm-dd or
        /// dd-mm-yyyy, optionally followed by 'T' or a space and a time. Surrounding white space,
        /// as left by splitting a list on commas, is ignored. Null when the text is not a date.
        /// </summary>
        public static DateTime? ParseDateTime(this string value)
        {
            return DateHelper.ParseDateTime(value?.Trim());
        }

        /// <summary>
        /// ISO 8601 date and time as the form engine writes it (DateHelper.To8601DateTime).
        /// </summary>
        public static string To8601DateTime(this DateTime value)
        {
            return DateHelper.To8601DateTime(value);
        }

        /// <summary>
        /// Data name inside a {{placeholder}} (FormulaUtils.ExtractDataName), with Qty[2] written
        /// as the internal name Qtyzz2.
        /// </summary>
        public static string ExtractDataName(string placeholder)
        {
            return FormulaUtils.ExtractDataName(placeholder);
        }

        /// <summary>
        /// Column inside this[...]: a number is taken as the index when the headers have that
        /// column, and a name is looked up among the headers ignoring case. -1 when neither
        /// gives a column.
        /// </summary>
        public static int ParseIndex(string value, List<HeaderConfig> headers)
        {
            var idx = ParseIndex(value);
            if (idx >= 0)
                return headers == null || idx < headers.Count ? idx : -1;

            if (headers == null || string.IsNullOrWhiteSpace(value))
                return -1;

            var name = value.Trim();
            return headers.FindIndex(h => h.Name.FastEqualsIgnoreCase(name));
        }

        /// <summary>
        /// Parameters for opening a form screen, written like a query string: "name=value" pairs
        /// joined by '&amp;', in order (the order gives PARAM1, PARAM2...). A part without '=' is
        /// a value with an empty name, so a plain value such as "12345" becomes PARAM1.
        /// </summary>
        public static List<KeyValue> ParseKeyValuesForScreenParams(this string value)
        {
            var result = new List<KeyValue>();
            if (string.IsNullOrEmpty(value))
                return result;

            foreach (var part in value.Split('&'))
            {
                if (part.Length == 0)
                    continue;

                var eq = part.IndexOf('=');
                if (eq < 0)
                    result.Add(new KeyValue(string.Empty, part));
                else
                    result.Add(new KeyValue(part.Substring(0, eq).Trim(), part.Substring(eq + 1)));
            }

            return result;
        }
    }
}
