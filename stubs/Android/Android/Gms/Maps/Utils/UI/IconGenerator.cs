// Part of the stand-in for the Android platform API: the Google Maps utility library (no registry serves its .NET bindings here).
using System;
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.StandIn;

namespace Android.Gms.Maps.Utils.UI
{
    /// <summary>Makes marker icons: the text, centred with padding on the background drawable.</summary>
    public class IconGenerator : Java.Lang.Object
    {
        const float TextSizeSp = 15;
        const float PaddingDp = 8;

        readonly float density;
        Drawable background;

        public IconGenerator(Context context)
        {
            density = context?.Resources?.DisplayMetrics?.Density ?? Host.Density;
        }

        /// <summary>Text styles are not kept by the stand-in's resources; the text keeps its default look.</summary>
        public void SetTextAppearance(int resId)
        {
        }

        public void SetBackground(Drawable drawable)
        {
            background = drawable;
        }

        public Bitmap MakeIcon(string text)
        {
            text = text ?? "";
            float textSize = TextSizeSp * density;
            int padding = (int)Math.Round(PaddingDp * density);
            int width = (int)Math.Ceiling(TextMeasure.Width(text, textSize)) + 2 * padding;
            int height = TextMeasure.LineHeight(textSize) + 2 * padding;
            var bitmap = Bitmap.CreateBitmap(width, height, Bitmap.Config.Argb8888);
            using (var canvas = new Canvas(bitmap))
            {
                if (background != null)
                {
                    background.SetBounds(0, 0, width, height);
                    background.Draw(canvas);
                }
                using (var paint = new Paint { AntiAlias = true, TextSize = textSize, Color = Color.White })
                    canvas.DrawText(text, padding, padding + textSize, paint);
            }
            return bitmap;
        }
    }
}
