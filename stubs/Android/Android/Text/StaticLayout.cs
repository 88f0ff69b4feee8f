// Part of the stand-in for the Android platform API (no registry serves Mono.Android for .NET here).

namespace Android.Text
{
    /// <summary>Text wrapped to a width.</summary>
    public class StaticLayout : Layout
    {
        public StaticLayout(string source, TextPaint paint, int width, Alignment align, float spacingmult, float spacingadd, bool includepad)
            : base(source, paint, width, align, spacingmult, spacingadd, true)
        {
        }

        /// <summary>Builds a StaticLayout.</summary>
        public sealed class Builder : Java.Lang.Object
        {
            string text;
            TextPaint paint;
            int width;
            Alignment alignment = Alignment.AlignNormal;
            float add, mult = 1f;

            Builder()
            {
            }

            public static Builder Obtain(string source, int start, int end, TextPaint paint, int width)
            {
                return new Builder { text = (source ?? "").Substring(start, end - start), paint = paint, width = width };
            }

            public Builder SetAlignment(Alignment alignment)
            {
                this.alignment = alignment;
                return this;
            }

            public Builder SetLineSpacing(float spacingAdd, float spacingMult)
            {
                add = spacingAdd;
                mult = spacingMult;
                return this;
            }

            /// <summary>
            /// These six setters return the builder unchanged, unlike Android, where padding, break
            /// strategy, hyphenation, justification, fallback spacing and max lines can change the
            /// layout; the constructor also ignores includepad.
            /// </summary>
            public Builder SetIncludePad(bool includePad) => this;

            public Builder SetBreakStrategy(BreakStrategy breakStrategy) => this;

            public Builder SetHyphenationFrequency(HyphenationFrequency hyphenationFrequency) => this;

            public Builder SetJustificationMode(JustificationMode justificationMode) => this;

            public Builder SetUseLineSpacingFromFallbacks(bool useLineSpacingFromFallbacks) => this;

            public Builder SetMaxLines(int maxLines) => this;

            public StaticLayout Build() => new StaticLayout(text, paint, width, alignment, mult, add, true);
        }
    }
}
