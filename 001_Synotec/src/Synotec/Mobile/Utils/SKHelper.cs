/*
 * Provides SkiaSharp helpers for an image-cropping view. The crop rectangle is kept in
 * source-bitmap coordinates. PaintBitmapBackground and PaintCropRectangle fit the bitmap centred
 * on the canvas with a uniform scale. PaintCropRectangle also returns the inverse matrix so canvas
 * touches can be mapped back to bitmap space. SaveCropImage cuts the crop rectangle out of the
 * bitmap and writes it as JPEG through the app file system.
 */
using System;
using System.IO;
using Synotec.Common;
using Synotec.Common.Utils;
using Synotec.Mobile.Abstraction;
using ServiceStack;
using SkiaSharp;

namespace Synotec.Mobile.Utils
{
    public static class SKHelper
    {
        /// <summary>
        /// Rescales a point from a width×height space onto the canvas. For example, x=50 with
        /// width=100 on a 400-wide canvas gives 200.
        /// </summary>
        public static SKPoint ConvertToPixel(float x, float y, SKSize canvasSize, Int32 width, Int32 height)
        {
            return new SKPoint((Single)(canvasSize.Width * x / (Single)width), (Single)(canvasSize.Height * y / (Single)height));
        }
        public static MethodResult SaveCropImage(CroppingRectangle croppingRect, SKBitmap bmp, String filePath)
        {
            // Parameters validation
            if (croppingRect == null || filePath.IsEmpty()) 
            {  
                // The bitmap itself is not checked here, only the rectangle and path.
                return MethodResult.Fail("Either {0} or {1} is null or empty.", nameof(croppingRect), nameof(filePath)); 
            }

            SKRect realRect = croppingRect.Rect;
            // The output size truncates the rectangle to whole pixels. A width of 120.7 gives a
            // 120-pixel bitmap, while the destination rectangle stays 120.7 wide.
            using var cropBm = new SKBitmap((Int32)realRect.Width, (Int32)realRect.Height, isOpaque: false);
            SKRect srcRectInt = new SKRect(realRect.Left, realRect.Top, realRect.Right, realRect.Bottom);
            SKRect dstRectInt = new SKRect(0, 0, realRect.Width, realRect.Height);
            using (SKCanvas cropCv = new SKCanvas(cropBm))
            {
                // Draw from orginal image the croping image
                cropCv.DrawBitmap(bmp, srcRectInt, dstRectInt);
            }
            using (MemoryStream memStream = new MemoryStream())
            using (SKManagedWStream wstream = new SKManagedWStream(memStream))
            {
                // Encodes at JPEG quality 100, then writes the buffered bytes to the path in one
                // call.
                cropBm.Encode(wstream, SKEncodedImageFormat.Jpeg, 100);
                AppConfig.FileSystem.FileWriteBytes(filePath, memStream.ToArray());
            }
            return MethodResult.Pass();
        }
        public static void PaintBitmapBackground(SKImageInfo info, SKCanvas canvas, SKBitmap bmp)
        {

            if (canvas == null || bmp == null) return;
            // The smaller ratio keeps the whole bitmap visible. For a canvas of 800×600 and a
            // bitmap of 400×400, scale = min(2, 1.5) = 1.5. The image is drawn 600×600 at offset
            // (100, 0), centred horizontally.
            Single scale = System.Math.Min((Single)info.Width / (Single)bmp.Width, (Single)info.Height / (Single)bmp.Height);

            Single offsetX = (info.Width - scale * (Single)bmp.Width) / 2f;
            Single offsetY = (info.Height - scale * (Single)bmp.Height) / 2f;
            var dstRect = new SKRect(offsetX, offsetY, offsetX + scale * bmp.Width, offsetY + scale * bmp.Height);
            canvas.DrawBitmap(bmp, dstRect);
        }

        public static SKMatrix PaintCropRectangle(SKImageInfo info, SKCanvas canvas, SKBitmap bgBmp, CroppingRectangle croppingRect)
        {
            // Returns SKMatrix.Empty when any input is null, so callers get no usable mapping in
            // that case.
            if (canvas == null || bgBmp == null || croppingRect == null) return SKMatrix.Empty;
            // Erase the previous crop rectangle 'square' and draws the updated rectangle
            canvas.Clear(SKColors.White);

            // Define BackGround that must be equal to the portion of the image defined by the mapping
            Single scale = System.Math.Min((Single)info.Width / (Single)bgBmp.Width, (Single)info.Height / (Single)bgBmp.Height); // mapping to pixel and canvasInfo
            Single offsetX = (info.Width - scale * (Single)bgBmp.Width) / 2f;
            Single offsetY = (info.Height - scale * (Single)bgBmp.Height) / 2f;
            var dstRect = new SKRect(offsetX, offsetY, offsetX + scale * bgBmp.Width, offsetY + scale * bgBmp.Height);
            canvas.DrawBitmap(bgBmp, dstRect);

            // Maps bitmap coordinates to canvas coordinates. The stored crop rectangle is
            // converted with it before drawing.
            var matrixInvert = SKMatrix.CreateScaleTranslation(scale, scale, offsetX, offsetY);
            SKRect rectMap = matrixInvert.MapRect(croppingRect.Rect);
            canvas.DrawRect(rectMap, CroppingRectangle.EdgeStroke);

            using (var path = new SKPath())
            {
                // left upper
                path.MoveTo(rectMap.Left, rectMap.Top + 50);
                // Each corner is an L shape with 50-unit arms in canvas units. The corners are
                // drawn with CornerStroke over the EdgeStroke outline.
                path.LineTo(rectMap.Left, rectMap.Top);
                path.LineTo(rectMap.Left + 50, rectMap.Top);

                // right upper
                path.MoveTo(rectMap.Right - 50, rectMap.Top);
                path.LineTo(rectMap.Right, rectMap.Top);
                path.LineTo(rectMap.Right, rectMap.Top + 50);

                // right lower
                path.MoveTo(rectMap.Right, rectMap.Bottom - 50);
                path.LineTo(rectMap.Right, rectMap.Bottom);
                path.LineTo(rectMap.Right - 50, rectMap.Bottom);

                // left lower
                path.MoveTo(rectMap.Left + 50, rectMap.Bottom);
                path.LineTo(rectMap.Left, rectMap.Bottom);
                path.LineTo(rectMap.Left, rectMap.Bottom - 50);

                // draw the rectangles
                canvas.DrawPath(path, CroppingRectangle.CornerStroke);
            }

            // Note: In the case of pixel mapped to point a matrix invert can be used.
            // This only applies when the matrix is a scale one with no angles!
            matrixInvert.TryInvert(out SKMatrix matrixToReturn);
            // Returns the canvas-to-bitmap inverse. With scale 1.5 and offset (100, 0), the canvas
            // point (250, 30) maps to bitmap (100, 20).
            return matrixToReturn;
        }
    }
    /// <summary>
    /// Pairs the corner a touch refers to with the touch's offset on the canvas.
    /// </summary>
    public struct TouchPoint
    {
        public Int32 CornerIndex { get; set; }
        public SKPoint Offset { get; set; } // canvas touch Offset
    }
}
