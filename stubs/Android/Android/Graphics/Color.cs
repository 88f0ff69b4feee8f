// Part of the stand-in for the Android platform API (no registry serves Mono.Android for .NET here).
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Android.Graphics
{
    /// <summary>An ARGB colour value (a struct, as in Xamarin.Android), convertible to its packed int.</summary>
    public struct Color : IEquatable<Color>
    {
        static readonly Dictionary<string, uint> names = new Dictionary<string, uint>(StringComparer.OrdinalIgnoreCase)
        {
            ["black"] = 0xFF000000, ["darkgray"] = 0xFF444444, ["gray"] = 0xFF888888, ["lightgray"] = 0xFFCCCCCC,
            ["white"] = 0xFFFFFFFF, ["red"] = 0xFFFF0000, ["green"] = 0xFF00FF00, ["blue"] = 0xFF0000FF,
            ["yellow"] = 0xFFFFFF00, ["cyan"] = 0xFF00FFFF, ["magenta"] = 0xFFFF00FF, ["aqua"] = 0xFF00FFFF,
            ["fuchsia"] = 0xFFFF00FF, ["darkgrey"] = 0xFF444444, ["grey"] = 0xFF888888, ["lightgrey"] = 0xFFCCCCCC,
            ["lime"] = 0xFF00FF00, ["maroon"] = 0xFF800000, ["navy"] = 0xFF000080, ["olive"] = 0xFF808000,
            ["purple"] = 0xFF800080, ["silver"] = 0xFFC0C0C0, ["teal"] = 0xFF008080, ["transparent"] = 0x00000000,
        };

        readonly uint argb;

        public Color(int argb)
        {
            this.argb = unchecked((uint)argb);
        }

        public Color(byte r, byte g, byte b) : this(r, g, b, (byte)255)
        {
        }

        public Color(byte r, byte g, byte b, byte a)
        {
            argb = ((uint)a << 24) | ((uint)r << 16) | ((uint)g << 8) | b;
        }

        public Color(int r, int g, int b) : this(r, g, b, 255)
        {
        }

        public Color(int r, int g, int b, int a) : this((byte)r, (byte)g, (byte)b, (byte)a)
        {
        }

        public byte A => (byte)(argb >> 24);

        public byte R => (byte)(argb >> 16);

        public byte G => (byte)(argb >> 8);

        public byte B => (byte)argb;

        public int ToArgb() => unchecked((int)argb);

        public static Color Argb(int alpha, int red, int green, int blue) => new Color(red, green, blue, alpha);

        public static Color Rgb(int red, int green, int blue) => new Color(red, green, blue, 255);

        public static int GetAlphaComponent(int color) => (color >> 24) & 0xFF;

        public static int GetRedComponent(int color) => (color >> 16) & 0xFF;

        public static int GetGreenComponent(int color) => (color >> 8) & 0xFF;

        public static int GetBlueComponent(int color) => color & 0xFF;

        /// <summary>Parses #RRGGBB, #AARRGGBB (and #RGB, #ARGB) or a colour name; throws ArgumentException otherwise, as Android does.</summary>
        public static Color ParseColor(string colorString)
        {
            if (string.IsNullOrEmpty(colorString))
                throw new ArgumentException("Unknown color");
            if (colorString[0] == '#')
            {
                var hex = colorString.Substring(1);
                // Three- and four-digit forms are doubled digit by digit, so #F80 becomes FF8800;
                // Android's parseColor rejects them with IllegalArgumentException.
                if (hex.Length == 3 || hex.Length == 4)
                {
                    var expanded = "";
                    foreach (var c in hex)
                        expanded += new string(c, 2);
                    hex = expanded;
                }
                if ((hex.Length == 6 || hex.Length == 8) && uint.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var v))
                    return new Color(unchecked((int)(hex.Length == 6 ? v | 0xFF000000 : v)));
                throw new ArgumentException("Unknown color");
            }
            if (names.TryGetValue(colorString, out var named))
                return new Color(unchecked((int)named));
            throw new ArgumentException("Unknown color");
        }

        public static Color Transparent => new Color(0);
        public static Color Black => new Color(unchecked((int)0xFF000000));
        public static Color White => new Color(unchecked((int)0xFFFFFFFF));
        public static Color Red => new Color(unchecked((int)0xFFFF0000));
        public static Color Green => new Color(unchecked((int)0xFF00FF00));
        public static Color Blue => new Color(unchecked((int)0xFF0000FF));
        public static Color Gray => new Color(unchecked((int)0xFF888888));
        public static Color DarkGray => new Color(unchecked((int)0xFF444444));
        public static Color LightGray => new Color(unchecked((int)0xFFCCCCCC));
        public static Color Yellow => new Color(unchecked((int)0xFFFFFF00));

        public static implicit operator int(Color color) => color.ToArgb();

        public static bool operator ==(Color a, Color b) => a.argb == b.argb;

        public static bool operator !=(Color a, Color b) => a.argb != b.argb;

        public bool Equals(Color other) => other.argb == argb;

        public override bool Equals(object obj) => obj is Color c && c.argb == argb;

        public override int GetHashCode() => argb.GetHashCode();

        public override string ToString() => "Color [A=" + A + ", R=" + R + ", G=" + G + ", B=" + B + "]";
    }
}
