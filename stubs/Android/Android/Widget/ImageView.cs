// Part of the stand-in for the Android platform API (no registry serves Mono.Android for .NET here).
using System;
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Runtime;
using Android.Util;

namespace Android.Widget
{
    /// <summary>Shows an image (bitmap, drawable or drawable resource); wraps to the image's size.</summary>
    public class ImageView : Android.Views.View
    {
        public ImageView(Context context) : base(context)
        {
        }

        public ImageView(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }

        public ImageView(Context context, IAttributeSet attrs, int defStyleAttr) : base(context, attrs, defStyleAttr)
        {
        }

        protected ImageView(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer)
        {
        }

        public Drawable Drawable { get; private set; }

        public int ImageResource { get; private set; }

        public bool AdjustViewBounds { get; set; }

        public ScaleType GetScaleType() => scaleType;

        public void SetScaleType(ScaleType value) => scaleType = value;

        ScaleType scaleType = ScaleType.FitCenter;

        public virtual void SetImageBitmap(Bitmap bm)
        {
            SetImageDrawable(bm == null ? null : new BitmapDrawable(Resources, bm));
        }

        public virtual void SetImageDrawable(Drawable drawable)
        {
            Drawable = drawable;
            ImageResource = 0;
            RequestLayout();
        }

        public virtual void SetImageResource(int resId)
        {
            SetImageDrawable(resId == 0 ? null : Resources.GetDrawable(resId, null));
            ImageResource = resId;
        }

        /// <summary>
        /// Filters only the current drawable, so a later SetImage call drops the filter, whereas
        /// Android's ImageView keeps the filter and applies it to each new drawable.
        /// </summary>
        public void SetColorFilter(Color color) => Drawable?.SetColorFilter(color, PorterDuff.Mode.SrcAtop);

        internal override int MeasureContentWidth(int available) => Math.Min(available, Math.Max(MinimumWidth, Math.Max(0, Drawable?.IntrinsicWidth ?? 0) + PaddingLeft + PaddingRight));

        internal override int MeasureContentHeight(int width) => Math.Max(MinimumHeight, Math.Max(0, Drawable?.IntrinsicHeight ?? 0) + PaddingTop + PaddingBottom);

        /// <summary>How the image is fitted (a Java enum).</summary>
        public sealed class ScaleType : Java.Lang.Object
        {
            ScaleType(string name)
            {
                Name = name;
            }

            public string Name { get; }

            public static readonly ScaleType Center = new ScaleType("CENTER");
            public static readonly ScaleType CenterCrop = new ScaleType("CENTER_CROP");
            public static readonly ScaleType CenterInside = new ScaleType("CENTER_INSIDE");
            public static readonly ScaleType FitCenter = new ScaleType("FIT_CENTER");
            public static readonly ScaleType FitEnd = new ScaleType("FIT_END");
            public static readonly ScaleType FitStart = new ScaleType("FIT_START");
            public static readonly ScaleType FitXy = new ScaleType("FIT_XY");
            public static readonly ScaleType Matrix = new ScaleType("MATRIX");

            public override string ToString() => Name;
        }
    }
}
