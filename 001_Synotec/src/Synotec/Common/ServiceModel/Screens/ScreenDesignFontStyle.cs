/*
 * Represents a font style as color, size and decoration, with fixed defaults and a text form
 * "color|size|decor". FromString parses that text on top of an optional base style, and ToString
 * writes it back using enum names. IsDefault compares a style against the class defaults or
 * against caller-supplied values. Other screen classes get their starting styles from the static
 * DefaultXxxStyle factories. The two constructors behave differently. The parameterless one sets
 * the defaults, while the copy constructor given null leaves Color null and both enums at their
 * zero values.
 */
using System;
using System.Runtime.Serialization;
using Synotec.Common.Utils;
using ServiceStack;

namespace Synotec.Common.ServiceModel.Screens
{
    [DataContract]
    public class ScreenDesignFontStyle
    {
        /// <summary>
        /// Upper case here, but IsDefault compares colors case-insensitively, so "#3f3f3f" still
        /// matches.
        /// </summary>
        public const string DefaultColor = "#3F3F3F";
        public const ScreenDesignFontSize DefaultSize = ScreenDesignFontSize.Medium;
        public const ScreenDesignFontDecor DefaultDecor = ScreenDesignFontDecor.Normal;

        [DataMember(Name = "color")]
        public string? Color {get; set;}

        [DataMember(Name = "decor")]
        public ScreenDesignFontDecor Decor {get; set;}

        [DataMember(Name = "size")]
        public ScreenDesignFontSize Size {get; set;}

        public ScreenDesignFontStyle()
        {
            // Set default values rather than null
            Color = DefaultColor;
            Size = ScreenDesignFontSize.Medium;
            Decor = ScreenDesignFontDecor.Normal;
        }

        public ScreenDesignFontStyle(ScreenDesignFontStyle? copyFrom)
        {
            // Returns without touching any field, so the parameterless constructor's defaults are
            // not applied. Color stays null, and FromString then overwrites it.
            if (copyFrom == null) return;

            this.Size = copyFrom.Size;
            this.Decor = copyFrom.Decor;
            this.Color = copyFrom.Color;
        }

        /// <summary>
        /// Each omitted argument falls back to its class default. With no arguments, Color
        /// "#3f3f3f", Medium and Normal give true.
        /// </summary>
        public bool IsDefault(string? color = null, ScreenDesignFontSize? size = null, ScreenDesignFontDecor? decor = null)
        {
            // A null or empty color makes the style count as default even when size or decor
            // differ.
            if (!this.Color.HasValue()) return true;
            if (this.Color.ToLowerSafe() == (color ?? ScreenDesignFontStyle.DefaultColor).ToLowerSafe() && this.Size == (size ?? ScreenDesignFontStyle.DefaultSize) && this.Decor == (decor ?? ScreenDesignFontStyle.DefaultDecor)) return true;
            return false;
        }

        public static ScreenDesignFontStyle DefaultLabelStyle()
        {
            return new ScreenDesignFontStyle();
        }

        public static ScreenDesignFontStyle DefaultHintStyle()
        {
            return new ScreenDesignFontStyle{
                Size = ScreenDesignFontSize.Small,
                Decor = ScreenDesignFontDecor.Italic,
                Color = "#7b7b7b"
            };
        }

        public static ScreenDesignFontStyle DefaultButtonStyle()
        {
            return new ScreenDesignFontStyle{
                Size = ScreenDesignFontSize.Large,
                Decor = ScreenDesignFontDecor.Bold,
                Color = "#FFFFFF"
            };
        }

        public static ScreenDesignFontStyle DefaultTitleBarButtonStyle()
        {
            return new ScreenDesignFontStyle{
                Size = ScreenDesignFontSize.Medium,
                Decor = ScreenDesignFontDecor.Bold,
                Color = "#FFFFFF"
            };
        }

        /// <summary>
        /// Example: "#ff0000|large|bold" gives Color "#FF0000", Size Large and Decor Bold. Null or
        /// empty input returns null instead of a default style.
        /// </summary>
        public static ScreenDesignFontStyle? FromString(string styleString, char separator = '|', ScreenDesignFontStyle? defaultStyle = null)
        {
            if (!styleString.HasValue()) return null;

            // Size and decor start from defaultStyle, so any part that is missing or unparsable
            // keeps that base value.
            var output = new ScreenDesignFontStyle(defaultStyle);
            var parts = styleString.Split(separator);
            // The first part is always taken as the color and upper-cased, even when it is empty,
            // as in "|Large".
            output.Color = parts[0].ToUpperSafe();

            // Parsing ignores case. A value that matches no enum name is skipped silently rather
            // than throwing.
            if (parts.Length > 1 && Enum.TryParse<ScreenDesignFontSize>(parts[1], true, out var size)){
                output.Size = size;
            }

            if (parts.Length > 2 && Enum.TryParse<ScreenDesignFontDecor>(parts[2], true, out var decor)){
                output.Decor = decor;
            }

            return output;
        }

        /// <summary>
        /// This is an overload, not an override of object.ToString, so code that calls ToString
        /// virtually, such as string formatting, does not use it. Its output parses back through
        /// FromString, though the color comes back upper-cased.
        /// </summary>
        public string ToString(char separator = '|')
        {
            return $"{Color}{separator}{Size}{separator}{Decor}";
        }
    }
}
