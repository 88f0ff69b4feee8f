// Part of the stand-in for the Android platform API (no registry serves Mono.Android for .NET here).
using System;
using System.IO;
using SkiaSharp;

namespace Android.Graphics
{
    /// <summary>A bitmap, backed by a SkiaSharp SKBitmap. Width/Height throw ObjectDisposedException once disposed, like a recycled peer.</summary>
    public sealed class Bitmap : Java.Lang.Object
    {
        SKBitmap pixels;

        internal Bitmap(SKBitmap pixels)
        {
            this.pixels = pixels ?? throw new ArgumentNullException(nameof(pixels));
        }

        internal SKBitmap Pixels => pixels ?? throw new ObjectDisposedException(nameof(Bitmap));

        public int Width => Pixels.Width;

        public int Height => Pixels.Height;

        public bool IsRecycled => pixels == null;

        /// <summary>Bytes of pixel memory (4 per pixel).</summary>
        public int ByteCount => Pixels.ByteCount;

        public void Recycle()
        {
            pixels?.Dispose();
            pixels = null;
        }

        protected override void Dispose(bool disposing)
        {
            Recycle();
            base.Dispose(disposing);
        }

        public static Bitmap CreateBitmap(int width, int height, Config config)
        {
            // Sizes below 1 become 1 and the config is ignored (always RGBA 8888); Android throws
            // IllegalArgumentException for sizes of 0 or less and honours RGB_565.
            return new Bitmap(new SKBitmap(new SKImageInfo(Math.Max(1, width), Math.Max(1, height), SKColorType.Rgba8888, SKAlphaType.Premul)));
        }

        /// <summary>A sub-rectangle of the source, transformed by the matrix (its rotation/scale).</summary>
        public static Bitmap CreateBitmap(Bitmap source, int x, int y, int width, int height, Matrix m, bool filter)
        {
            var src = source.Pixels;
            // The subset is not checked against the source; Android throws
            // IllegalArgumentException when it runs past the source's edges.
            var subset = new SKRectI(x, y, x + width, y + height);
            var matrix = m?.Value ?? SKMatrix.Identity;
            var bounds = matrix.MapRect(new SKRect(0, 0, width, height));
            int w = Math.Max(1, (int)Math.Round(bounds.Width));
            int h = Math.Max(1, (int)Math.Round(bounds.Height));
            var result = new SKBitmap(new SKImageInfo(w, h, src.ColorType == SKColorType.Unknown ? SKColorType.Rgba8888 : src.ColorType, SKAlphaType.Premul));
            using (var canvas = new SKCanvas(result))
            using (var paint = new SKPaint { IsAntialias = filter })
            {
                canvas.Clear(SKColors.Transparent);
                canvas.Translate(-bounds.Left, -bounds.Top);
                canvas.Concat(ref matrix);
                canvas.DrawBitmap(src, subset, new SKRect(0, 0, width, height), paint);
            }
            return new Bitmap(result);
        }

        public static Bitmap CreateBitmap(Bitmap source)
        {
            return new Bitmap(source.Pixels.Copy());
        }

        public static Bitmap CreateScaledBitmap(Bitmap src, int dstWidth, int dstHeight, bool filter)
        {
            var info = new SKImageInfo(Math.Max(1, dstWidth), Math.Max(1, dstHeight), SKColorType.Rgba8888, SKAlphaType.Premul);
            // Sizes below 1 become 1 where Android throws, and a failed resize gives a blank
            // bitmap.
            var scaled = src.Pixels.Resize(info, filter ? SKFilterQuality.Medium : SKFilterQuality.None) ?? new SKBitmap(info);
            return new Bitmap(scaled);
        }

        /// <summary>Encodes into the stream; PNG ignores the quality.</summary>
        public bool Compress(CompressFormat format, int quality, Stream stream)
        {
            var skFormat = format == CompressFormat.Png ? SKEncodedImageFormat.Png
                : format == CompressFormat.Webp ? SKEncodedImageFormat.Webp : SKEncodedImageFormat.Jpeg;
            // Quality is clamped to 0..100, where Android throws IllegalArgumentException outside
            // that range.
            using (var image = SKImage.FromBitmap(Pixels))
            using (var data = image.Encode(skFormat, Math.Clamp(quality, 0, 100)))
            {
                if (data == null)
                    return false;
                data.SaveTo(stream);
                return true;
            }
        }

        /// <summary>Encoding formats (a Java enum).</summary>
        public sealed class CompressFormat : Java.Lang.Object
        {
            CompressFormat(string name)
            {
                Name = name;
            }

            public string Name { get; }

            public static readonly CompressFormat Jpeg = new CompressFormat("JPEG");
            public static readonly CompressFormat Png = new CompressFormat("PNG");
            public static readonly CompressFormat Webp = new CompressFormat("WEBP");

            public override string ToString() => Name;
        }

        /// <summary>Pixel configurations (a Java enum).</summary>
        public sealed class Config : Java.Lang.Object
        {
            Config(string name)
            {
                Name = name;
            }

            public string Name { get; }

            public static readonly Config Argb8888 = new Config("ARGB_8888");
            public static readonly Config Rgb565 = new Config("RGB_565");

            public override string ToString() => Name;
        }
    }
}
