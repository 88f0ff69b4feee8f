// Part of the stand-in for the Android platform API (no registry serves Mono.Android for .NET here).
using Android.Graphics;

namespace Android.Graphics.Drawables
{
    /// <summary>Drawables stacked in layers, each with an inset.</summary>
    public class LayerDrawable : Drawable
    {
        readonly Drawable[] layers;
        readonly Rect[] insets;

        public LayerDrawable(Drawable[] layers)
        {
            this.layers = layers ?? new Drawable[0];
            insets = new Rect[this.layers.Length];
            for (int i = 0; i < insets.Length; i++)
                insets[i] = new Rect();
        }

        public int NumberOfLayers => layers.Length;

        public Drawable GetDrawable(int index) => layers[index];

        public void SetLayerInset(int index, int l, int t, int r, int b) => insets[index].Set(l, t, r, b);

        /// <summary>
        /// Each layer draws with its own bounds and the stored insets go unapplied, while Android's
        /// LayerDrawable fits each layer to its bounds less its inset.
        /// </summary>
        public override void Draw(Canvas canvas)
        {
            foreach (var d in layers)
                d?.Draw(canvas);
        }

        public override int Opacity => -3;

        public override void SetAlpha(int alpha)
        {
            foreach (var d in layers)
                d?.SetAlpha(alpha);
        }

        public override void SetColorFilter(ColorFilter colorFilter)
        {
            foreach (var d in layers)
                d?.SetColorFilter(colorFilter);
        }
    }
}
