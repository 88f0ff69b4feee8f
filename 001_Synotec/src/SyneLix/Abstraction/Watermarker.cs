/*
 * ApplyToFile gets the text from TextFn, then either loads the file (turned upright by its EXIF
 * origin when asked) or makes a blank white picture. DrawText sizes the font from the picture's
 * shorter side, breaks the text into lines with Wrap, places the block by Alignment and draws the
 * box, outline and text. The result is encoded back to the same path. The caller sets TextFn,
 * BgColor, Style, Alignment and EnableWatermarkStrokeOutline before ApplyToFile, and ClearInstance
 * resets them all between uses.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SkiaSharp;
using SyneLix.Utils;
using Synotec.Common;
using Synotec.Common.ServiceModel.Screens;
using Synotec.Common.Utils;
using Synotec.Mobile;
using Synotec.Mobile.Abstraction;

namespace SyneLix.Abstraction
{
    /// <summary>
    /// Stamps the text of TextFn onto a picture at the Alignment position, in the Style's colour,
    /// size and decoration, over a BgColor box when one is set and with an outline when
    /// EnableWatermarkStrokeOutline.
    /// </summary>
    public class Watermarker : ImageWatermarker
    {
        /// <summary>
        /// Text height as a share of the picture's shorter side, by style size.
        /// </summary>
        private const float SmallText = 0.03f, MediumText = 0.04f, LargeText = 0.055f;
        /// <summary>
        /// Gap to the picture's edges and inside the background box, as a share of the text size.
        /// </summary>
        private const float MarginShare = 0.5f;

        /// <summary>
        /// With considerPortraitInverted a picture the camera tagged as turned (e.g. taken upside
        /// down) is turned upright first, so the text reads the right way up. With saveImagePath
        /// the stamped picture is a new white one at the path, of the screen's size. Unless silent,
        /// a failure is shown to the user as well as logged.
        /// </summary>
        public override void ApplyToFile(string filePath, bool considerPortraitInverted = true, bool saveImagePath = false, bool silent = true)
        {
            try
            {
                var text = TextFn?.Invoke();
                // With no text there is nothing to draw on an existing picture, so the file is
                // left untouched; a new picture is still written.
                if (!text.HasValue() && !saveImagePath)
                    return;
                var isJpeg = filePath.IsJpegFile();
                // The tags are read before the file is overwritten, and only from an existing
                // JPEG; a new picture has none to keep.
                var keptExif = !saveImagePath && isJpeg ? Device.ReadKeptExif(filePath) : null;
                using var picture = saveImagePath ? NewPicture() : LoadPicture(filePath, considerPortraitInverted);
                if (picture == null)
                    throw new FileNotFoundException("The picture to watermark could not be read.", filePath);
                if (text.HasValue())
                {
                    using var canvas = new SKCanvas(picture);
                    DrawText(canvas, picture.Width, picture.Height, text);
                }
                // The format follows the path: a JPEG path is written as JPEG at quality 90, any
                // other path as PNG.
                using var data = picture.Encode(isJpeg ? SKEncodedImageFormat.Jpeg : SKEncodedImageFormat.Png, 90);
                // The target folder may not exist yet when a new picture is saved to a fresh path.
                Directory.CreateDirectory(Path.GetDirectoryName(filePath));
                File.WriteAllBytes(filePath, data.ToArray());
                if (keptExif != null)
                    Device.WriteKeptExif(filePath, keptExif);
            }
            catch (Exception e)
            {
                // Every failure ends here, so the caller learns of it only through the log or the
                // alert.
                AppConfig.Logger.Error("Watermark " + filePath, e);
                if (!silent)
                    AppConfig.Navigation?.CurrentPresenter?.ShowAlert(AppStrings.Current.ErrorOccurred);
            }
        }

        /// <summary>
        /// Drops the text source and the style, ready for the next use.
        /// </summary>
        public override void ClearInstance()
        {
            // The instance is reused, so without this reset the next picture would get the
            // previous text and style.
            TextFn = null;
            BgColor = null;
            Style = null;
            Alignment = default;
            EnableWatermarkStrokeOutline = false;
        }

        private static SKBitmap NewPicture()
        {
            // The screen size is floored at 1 so a zero size still makes a valid bitmap.
            var width = Math.Max(1, AppConfig.DeviceInfo.ScreenWidth.Dps());
            var height = Math.Max(1, AppConfig.DeviceInfo.ScreenHeight.Dps());
            var picture = new SKBitmap(width, height);
            using (var canvas = new SKCanvas(picture))
                canvas.Clear(SKColors.White);
            return picture;
        }

        private static SKBitmap LoadPicture(string filePath, bool upright)
        {
            using var codec = SKCodec.Create(filePath);
            if (codec == null)
                return null;
            var decoded = SKBitmap.Decode(codec);
            // TopLeft means the stored pixels already read the right way up, so the decoded bitmap
            // is returned as it is.
            if (decoded == null || !upright || codec.EncodedOrigin == SKEncodedOrigin.TopLeft)
                return decoded;
            var turned = Upright(decoded, codec.EncodedOrigin);
            // The caller owns only the returned bitmap, so the unturned one is freed here.
            decoded.Dispose();
            return turned;
        }

        /// <summary>
        /// The picture as it is meant to be seen, by its EXIF origin.
        /// </summary>
        private static SKBitmap Upright(SKBitmap bitmap, SKEncodedOrigin origin)
        {
            // These four origins are quarter turns, so the upright picture swaps width and height.
            var sideways = origin == SKEncodedOrigin.RightTop || origin == SKEncodedOrigin.LeftBottom
                || origin == SKEncodedOrigin.LeftTop || origin == SKEncodedOrigin.RightBottom;
            var result = sideways ? new SKBitmap(bitmap.Height, bitmap.Width) : new SKBitmap(bitmap.Width, bitmap.Height);
            using var canvas = new SKCanvas(result);
            switch (origin)
            {
                case SKEncodedOrigin.BottomRight:
                    canvas.RotateDegrees(180, bitmap.Width / 2f, bitmap.Height / 2f);
                    break;
                case SKEncodedOrigin.RightTop:
                    // A point (x, y) lands at (result.Width - y, x). For a 4x3 source, (0, 0) goes
                    // to (3, 0) and (0, 3) to (0, 0): a clockwise quarter turn.
                    canvas.Translate(result.Width, 0);
                    canvas.RotateDegrees(90);
                    break;
                case SKEncodedOrigin.LeftBottom:
                    // A point (x, y) lands at (y, result.Height - x): the counter-clockwise
                    // quarter turn.
                    canvas.Translate(0, result.Height);
                    canvas.RotateDegrees(270);
                    break;
                case SKEncodedOrigin.TopRight:
                    canvas.Scale(-1, 1, bitmap.Width / 2f, 0);
                    break;
                case SKEncodedOrigin.BottomLeft:
                    canvas.Scale(1, -1, 0, bitmap.Height / 2f);
                    break;
                case SKEncodedOrigin.LeftTop:
                    // These are the RightTop steps followed by a mirror about the result's centre.
                    // Together they take (x, y) to (y, x), a flip across the diagonal.
                    canvas.Scale(-1, 1, result.Width / 2f, 0);
                    canvas.Translate(result.Width, 0);
                    canvas.RotateDegrees(90);
                    break;
                case SKEncodedOrigin.RightBottom:
                    // These are the LeftBottom steps followed by the same mirror, a flip across
                    // the other diagonal.
                    canvas.Scale(-1, 1, result.Width / 2f, 0);
                    canvas.Translate(0, result.Height);
                    canvas.RotateDegrees(270);
                    break;
            }
            canvas.DrawBitmap(bitmap, 0, 0);
            return result;
        }

        private void DrawText(SKCanvas canvas, int width, int height, string text)
        {
            var style = Style ?? new ScreenDesignFontStyle();
            // Any size other than Small or Large, including an unset one, gets the medium share.
            var share = style.Size == ScreenDesignFontSize.Small ? SmallText : style.Size == ScreenDesignFontSize.Large ? LargeText : MediumText;
            // For a 1080x1920 picture with Large text, the size is 1080 * 0.055 = 59.4 px and the
            // margin is 29.7. The 8 px floor keeps text legible on tiny pictures.
            var textSize = Math.Max(8f, Math.Min(width, height) * share);
            var margin = textSize * MarginShare;
            var fontStyle = style.Decor switch
            {
                ScreenDesignFontDecor.Bold => SKFontStyle.Bold,
                ScreenDesignFontDecor.Italic => SKFontStyle.Italic,
                _ => SKFontStyle.Normal
            };
            using var font = new SKFont(SKTypeface.FromFamilyName(null, fontStyle), textSize);
            // The block sits 2 * margin from each side, so lines may use the width less 4 * margin
            // (1080 - 118.8 = 961.2 in the example).
            var lines = Wrap(text, font, width - 4 * margin);
            var lineHeight = font.Spacing;
            // Wrap always returns at least one line, so Max has something to measure.
            var blockWidth = lines.Max(l => font.MeasureText(l));
            var blockHeight = lineHeight * lines.Count;

            // Placement goes by the alignment's name. A name starting with Top or Bottom, or
            // ending with Left or Right, sets that side; otherwise that axis is centred.
            var name = Alignment.ToString();
            // For right alignment with a 400 px block in the example: 1080 - 59.4 - 400 = 620.6.
            var left = name.EndsWith("Left") ? 2 * margin : name.EndsWith("Right") ? width - 2 * margin - blockWidth : (width - blockWidth) / 2;
            var top = name.StartsWith("Top") ? 2 * margin : name.StartsWith("Bottom") ? height - 2 * margin - blockHeight : (height - blockHeight) / 2;

            var textColor = ParseColor(style.Color, SKColors.White);
            if (BgColor.HasValue())
            {
                using var box = new SKPaint { Color = ParseColor(BgColor, SKColors.Transparent), IsAntialias = true };
                // The box reaches one margin beyond the text on every side, with corners rounded
                // by half a margin.
                canvas.DrawRoundRect(SKRect.Create(left - margin, top - margin, blockWidth + 2 * margin, blockHeight + 2 * margin), margin / 2, margin / 2, box);
            }
            using var fill = new SKPaint { Color = textColor, IsAntialias = true };
            // The outline takes black or white, whichever stands out from the text colour.
            var outlineColor = textColor.Red * 0.299 + textColor.Green * 0.587 + textColor.Blue * 0.114 > 150 ? SKColors.Black : SKColors.White;
            using var outline = new SKPaint { Color = outlineColor, IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = Math.Max(1f, textSize / 8) };
            for (var i = 0; i < lines.Count; i++)
            {
                var lineWidth = font.MeasureText(lines[i]);
                // Each line is aligned within the block in the same way the block is aligned
                // within the picture.
                var x = name.EndsWith("Left") ? left : name.EndsWith("Right") ? left + blockWidth - lineWidth : left + (blockWidth - lineWidth) / 2;
                // Ascent is negative, so subtracting it moves the baseline down far enough for the
                // line's top to sit at the line's slot.
                var baseline = top + i * lineHeight - font.Metrics.Ascent;
                // The outline is drawn first so the fill covers the stroke's inner half.
                if (EnableWatermarkStrokeOutline)
                    canvas.DrawText(lines[i], x, baseline, SKTextAlign.Left, font, outline);
                canvas.DrawText(lines[i], x, baseline, SKTextAlign.Left, font, fill);
            }
        }

        /// <summary>
        /// The text's lines, long ones broken between words to fit the width.
        /// </summary>
        private static List<string> Wrap(string text, SKFont font, float maxWidth)
        {
            var lines = new List<string>();
            // Removing carriage returns makes CRLF and LF text break the same way. An empty
            // paragraph still yields an empty line, which keeps blank lines.
            foreach (var paragraph in text.Replace("\r", string.Empty).Split('\n'))
            {
                var line = string.Empty;
                foreach (var word in paragraph.Split(' '))
                {
                    var candidate = line.Length == 0 ? word : line + " " + word;
                    // The first word on a line is always taken, so a word wider than the limit
                    // stays whole on its own line.
                    if (line.Length > 0 && font.MeasureText(candidate) > maxWidth)
                    {
                        lines.Add(line);
                        line = word;
                    }
                    else
                    {
                        line = candidate;
                    }
                }
                lines.Add(line);
            }
            return lines;
        }

        /// <summary>
        /// An empty or unparsable colour gets the fallback; an unreadable BgColor, for example,
        /// draws a transparent box.
        /// </summary>
        private static SKColor ParseColor(string color, SKColor fallback) =>
            color.HasValue() && SKColor.TryParse(color.Trim(), out var parsed) ? parsed : fallback;
    }
}
