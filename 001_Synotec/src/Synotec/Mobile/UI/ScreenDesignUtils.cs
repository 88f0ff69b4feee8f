/*
 * Extension methods mapping screen-design models (sizes, font styles, buttons, interactions and
 * geo positions) onto the app's view controls and the font sizes in AppConfig.Styles.
 */
using Synotec.Common;
using Synotec.Common.ServiceModel.Screens;
using Synotec.Common.Utils;
using Synotec.Mobile.Models;
using Android.Graphics;
using Size = Synotec.Common.ServiceModel.Screens.Size;

namespace Synotec.Mobile.UI;

public static class ScreenDesignUtils
{
    public static int ToFontSize(this Size size)
    {
        // Small and NavBar map to the small font, Large maps to the large font, and every other
        // size maps to the medium font.
        return size.In(Synotec.Common.ServiceModel.Screens.Size.Small, Synotec.Common.ServiceModel.Screens.Size.NavBar) ? AppConfig.Styles.FontSize_S :
            size == Synotec.Common.ServiceModel.Screens.Size.Large ? AppConfig.Styles.FontSize_L : AppConfig.Styles.FontSize_M;
    }

    public static bool OpensScreenWithFormulaParameter(this ScreenDesignInteraction interaction)
    {
        if (interaction == null)
            return false;
        if (interaction.InteractionType != InteractionType.OpenScreen)
            return false;
        // Looks up the latest stored screen by the interaction's open key; if no screen is found,
        // the result is false.
        var screen = Models.Screen.GetLatest<Models.Screen>(interaction.GetOpenKey());
        return screen != null && screen.HasFormulaParameter;
    }

    public static void ApplyDesign(this VButton vbtn, ScreenDesignButton sbtn, Size size, int index = 0)
    {
        if (vbtn == null)
            return;
        // Defaults apply when values are missing: white text, size 14 when there is no style, and
        // an empty icon string when Icon is null.
        vbtn.Set(sbtn.Title?.GetDefaultText()
            , sbtn.Style?.Color ?? "#FFFFFF"
            , null, sbtn.Style?.ToTextSize() ?? 14
            , size
            , sbtn.BgColor
            , null, null, null
            , null, index
            , null, null, sbtn.Icon ?? string.Empty);
    }

    public static FontStyle ToVTextStyle(this ScreenDesignFontStyle style)
    {
        // Only Bold and Italic decor are mapped; any other decor, or a null style, gives Normal.
        return style == null ? FontStyle.Normal :
            style.Decor == ScreenDesignFontDecor.Bold ? FontStyle.Bold :
            style.Decor == ScreenDesignFontDecor.Italic ? FontStyle.Italic : FontStyle.Normal;
    }

    /// <summary>
    /// Example with mediumSize 16 and offset 2: Large gives 18, Small gives 14, and anything else
    /// gives 16. When mediumSize is zero or less, the AppConfig sizes are used instead.
    /// </summary>
    public static int ToTextSize(this ScreenDesignFontStyle style, int mediumSize = 0, int offset = 0)
    {
        if (style != null)
        {
            if (style.Size == ScreenDesignFontSize.Large)
                return mediumSize <= 0 ? AppConfig.Styles.FontSize_L : mediumSize + offset;
            if (style.Size == ScreenDesignFontSize.Small)
                return mediumSize <= 0 ? AppConfig.Styles.FontSize_S : mediumSize - offset;
        }
        return mediumSize <= 0 ? AppConfig.Styles.FontSize_M : mediumSize;
    }

    /// <summary>
    /// With a null style only FontSize is set, to the raw mediumSize; the color and font style keep
    /// their current values.
    /// </summary>
    public static void ApplyDesignStyle(this VLabel label, ScreenDesignFontStyle style, int mediumSize = 0, int offset = 0)
    {
        if (style != null)
        {
            label.FontColor = style.Color;
            label.FontSize = style.ToTextSize(mediumSize, offset);
            label.FontStyle = style.ToVTextStyle();
        }
        else
            label.FontSize = mediumSize;
    }

    public static VMapAnnotation ToVMapAnnotation(this GeoPosition gp)
    {
        // Every annotation gets a red background and takes its title and subtitle text from the
        // position.
        var annotation = new VMapAnnotation
        {
            Latitude = gp.Latitude,
            Longitude = gp.Longitude,
            BgColor = "#FF0000",
            Title = { Text = gp.Title },
            Subtitle = { Text = gp.Subtitle }
        };
        return annotation;
    }

}
