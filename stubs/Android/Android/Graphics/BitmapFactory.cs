// Part of the stand-in for the Android platform API (no registry serves Mono.Android for .NET here).
using System;
using System.IO;
using SkiaSharp;

namespace Android.Graphics
{
    /// <summary>Decodes bitmaps with SkiaSharp. Drawable resources decode from the app's drawable folder, or give a blank placeholder.</summary>
    public static class BitmapFactory
    {
        /// <summary>Decoding options: bounds-only decoding and the decoded size.</summary>
        public class Options : Java.Lang.Object
        {
            public bool InJustDecodeBounds { get; set; }

            public int InSampleSize { get; set; } = 1;

            public int OutWidth { get; set; }

            public int OutHeight { get; set; }

            public string OutMimeType { get; set; }
        }

        public static Bitmap DecodeByteArray(byte[] data, int offset, int length)
        {
            return DecodeByteArray(data, offset, length, null);
        }

        public static Bitmap DecodeByteArray(byte[] data, int offset, int length, Options opts)
        {
            // A null array gives null here; Android throws NullPointerException.
            if (data == null)
                return null;
            using (var ms = new MemoryStream(data, offset, length, false))
                return Decode(ms, opts);
        }

        public static Bitmap DecodeFile(string pathName)
        {
            return DecodeFile(pathName, null);
        }

        public static Bitmap DecodeFile(string pathName, Options opts)
        {
            if (string.IsNullOrEmpty(pathName) || !System.IO.File.Exists(pathName))
                return null;
            using (var fs = System.IO.File.OpenRead(pathName))
                return Decode(fs, opts);
        }

        public static Bitmap DecodeStream(Stream stream)
        {
            return stream == null ? null : Decode(stream, null);
        }

        public static Bitmap DecodeResource(Android.Content.Res.Resources res, int id)
        {
            return DecodeResource(res, id, null);
        }

        /// <summary>Decodes Resources/drawable/NAME.(png|jpg|webp) for the id's name if that file ships, else a blank 48x48 placeholder.</summary>
        public static Bitmap DecodeResource(Android.Content.Res.Resources res, int id, Options opts)
        {
            var file = Android.StandIn.AppResources.FindDrawableFile(id);
            if (file != null)
                using (var fs = System.IO.File.OpenRead(file))
                {
                    var decoded = Decode(fs, opts);
                    if (decoded != null || opts?.InJustDecodeBounds == true)
                        return decoded;
                }
            // When the drawable is missing or undecodable, this stub reports 48x48 and returns a
            // blank transparent bitmap (null when only bounds were asked for), where Android
            // returns null.
            if (opts != null)
            {
                opts.OutWidth = 48;
                opts.OutHeight = 48;
                opts.OutMimeType = "image/png";
                if (opts.InJustDecodeBounds)
                    return null;
            }
            var blank = new SKBitmap(new SKImageInfo(48, 48, SKColorType.Rgba8888, SKAlphaType.Premul));
            blank.Erase(SKColors.Transparent);
            return new Bitmap(blank);
        }

        static Bitmap Decode(Stream stream, Options opts)
        {
            using (var managed = new SKManagedStream(stream))
            using (var codec = SKCodec.Create(managed))
            {
                if (codec == null)
                {
                    if (opts != null)
                    {
                        opts.OutWidth = -1;
                        opts.OutHeight = -1;
                    }
                    return null;
                }
                var info = codec.Info;
                // The sample size is used as given, so 3 divides each side by 3; Android rounds it
                // down to a power of 2, which would be 2 here.
                int sample = Math.Max(1, opts?.InSampleSize ?? 1);
                if (opts != null)
                {
                    opts.OutWidth = info.Width / sample;
                    opts.OutHeight = info.Height / sample;
                    opts.OutMimeType = "image/" + codec.EncodedFormat.ToString().ToLowerInvariant();
                    if (opts.InJustDecodeBounds)
                        return null;
                }
                var full = SKBitmap.Decode(codec, new SKImageInfo(info.Width, info.Height, SKColorType.Rgba8888, SKAlphaType.Premul));
                if (full == null)
                    return null;
                if (sample > 1)
                {
                    var small = full.Resize(new SKImageInfo(Math.Max(1, info.Width / sample), Math.Max(1, info.Height / sample)), SKFilterQuality.Medium);
                    full.Dispose();
                    full = small;
                }
                return new Bitmap(full);
            }
        }
    }
}
