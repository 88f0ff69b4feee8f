// Part of the stand-in for the Android platform API (no registry serves Mono.Android for .NET here).
using Android.Graphics;

namespace Android.Graphics.Drawables
{
    /// <summary>Something that can be drawn: bounds, alpha and colour filter are held; nothing renders here.</summary>
    public abstract class Drawable : Java.Lang.Object
    {
        protected Drawable()
        {
        }

        public Rect Bounds { get; private set; } = new Rect();

        public void SetBounds(int left, int top, int right, int bottom)
        {
            Bounds = new Rect(left, top, right, bottom);
        }

        public virtual int IntrinsicWidth => -1;

        public virtual int IntrinsicHeight => -1;

        public abstract void Draw(Canvas canvas);

        public abstract int Opacity { get; }

        public abstract void SetAlpha(int alpha);

        public abstract void SetColorFilter(ColorFilter colorFilter);

        public void SetColorFilter(Color color, PorterDuff.Mode mode)
        {
            SetColorFilter(new PorterDuffColorFilter(color, mode));
        }

        public virtual int Alpha
        {
            get => alpha;
            set
            {
                alpha = value;
                SetAlpha(value);
            }
        }

        int alpha = 255;

        public void InvalidateSelf()
        {
        }

        public Drawable Mutate() => this;
    }
}
