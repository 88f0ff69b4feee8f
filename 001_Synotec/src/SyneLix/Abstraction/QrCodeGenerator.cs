using System;
using System.Collections.Generic;
using System.IO;
using SkiaSharp;
using Synotec.Common.Utils;
using Synotec.Mobile;
using Synotec.Mobile.Abstraction;
using ZXing;
using ZXing.QrCode;

namespace SyneLix.Abstraction
{
    /// <summary>
    /// Draws QR codes with ZXing into PNG files in the temp folder.
    /// </summary>
    public class QrCodeGenerator : QrCode
    {
        /// <summary>
        /// A WIDTH by HEIGHT PNG of the text's QR code in the two colours ("#RRGGBB"); the file's
        /// path, or empty when the code can't be made.
        /// </summary>
        public override string GenerateQrCode(string qrText, string bgColor, string fgColor)
        {
            if (!qrText.HasValue())
                return string.Empty;
            try
            {
                var hints = new Dictionary<EncodeHintType, object>
                {
                    { EncodeHintType.CHARACTER_SET, "UTF-8" },
                    { EncodeHintType.MARGIN, 1 }
                };
                var matrix = new QRCodeWriter().encode(qrText, BarcodeFormat.QR_CODE, WIDTH, HEIGHT, hints);
                var background = ParseColor(bgColor, SKColors.White);
                var foreground = ParseColor(fgColor, SKColors.Black);
                using var bitmap = new SKBitmap(matrix.Width, matrix.Height);
                for (var y = 0; y < matrix.Height; y++)
                    for (var x = 0; x < matrix.Width; x++)
                        bitmap.SetPixel(x, y, matrix[x, y] ? foreground : background);

                AppConfig.FileSystem.DirectoryCreate(AppConfig.FileSystem.TempFilesRoot);
                var path = Path.Combine(AppConfig.FileSystem.TempFilesRoot, "qr_" + Guid.NewGuid().ToString("N") + ".png");
                using var data = bitmap.Encode(SKEncodedImageFormat.Png, 100);
                File.WriteAllBytes(path, data.ToArray());
                return path;
            }
            catch (Exception e)
            {
                AppConfig.Logger.Error("GenerateQrCode", e);
                return string.Empty;
            }
        }

        private static SKColor ParseColor(string color, SKColor fallback) =>
            color.HasValue() && SKColor.TryParse(color.Trim(), out var parsed) ? parsed : fallback;
    }
}
