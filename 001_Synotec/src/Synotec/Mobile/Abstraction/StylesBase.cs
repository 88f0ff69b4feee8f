using Synotec.Mobile.UI;

namespace Synotec.Mobile.Abstraction;

/// <summary>
/// The app's look: colours as "#RRGGBB" strings, font sizes, spacings and icon sizes in dp, and
/// corner shapes. Reached as AppConfig.Styles and VirtualUI.S. The values here are the app
/// defaults; a platform subclass supplies the abstract members and may override the rest.
/// </summary>
public abstract class StylesBase
{
    // Platform: only the platform layer reads these

    /// <summary>
    /// True when the window background is the platform's background image rather than the
    /// page's gradient.
    /// </summary>
    public abstract bool HasImageBackground { get; }

    public abstract AppTheme UI_Theme { get; }

    // Branding

    /// <summary>
    /// Lets the login screen offer the demo when the server's settings enable it.
    /// </summary>
    public virtual bool DemoAllowed => true;

    /// <summary>
    /// Gradient of the login screen, top to bottom; Color_DefaultBg1 is also the fallback title
    /// colour. Dark, so that white text reads on it.
    /// </summary>
    public virtual string Color_DefaultBg1 => "#1B3A5C";
    public virtual string Color_DefaultBg2 => "#22507F";
    public virtual string Color_DefaultBg3 => "#2A66A3";

    /// <summary>
    /// Null: the login links take the text colour that suits Color_DefaultBg1.
    /// </summary>
    public virtual string Color_ForgotLink => null;

    /// <summary>
    /// Null: the log out button falls back to Color_RedBtnBg.
    /// </summary>
    public virtual string Color_LogOutBtnBg => null;

    // Buttons (white text on each)

    public virtual string Color_DefaultBtnBg => "#2A66A3";
    public virtual string Color_PrimaryBtnBg => "#1F6FB2";
    public virtual string Color_SecondaryBtnBg => "#5C6B7A";
    public virtual string Color_TertiaryBtnBg => "#7A8694";
    public virtual string Color_RedBtnBg => "#D32F2F";
    public virtual string Color_GreenBtnBg => "#2E8B3E";
    public virtual string Color_UnSelectedBg => "#A0A0A0";
    public virtual string Color_SignInBtnBg => "#2E8B3E";
    public virtual string Color_NewUserBtnBg => "#5C6B7A";
    public virtual string Color_OktaSSOBtnBG => "#007DC1";
    public virtual string Color_PingIdentitySSOBtnBG => "#B5121B";
    public virtual string Color_AzureADSSOBtnBG => "#0078D4";

    // Text and backgrounds

    public virtual string Color_TextDark => "#3F3F3F";
    public virtual string Color_TextMediumDark => "#5F5F5F";
    public virtual string Color_TextLight => "#7B7B7B";
    public virtual string Color_WhiteText => "#FFFFFF";
    public virtual string Color_Hyperlink => "#1A73E8";
    public virtual string Color_Overdue => "#E53935";
    public virtual string Color_QuestionTextBg => "#F2F2F2";

    /// <summary>
    /// Background of an alert toast, which has white text.
    /// </summary>
    public virtual string Color_TextValidation => "#D32F2F";

    /// <summary>
    /// Background of a warning toast, which has dark text.
    /// </summary>
    public virtual string Color_TextWarning => "#FFD54F";

    /// <summary>
    /// Background of a form widget whose answer is invalid.
    /// </summary>
    public virtual string Color_ValidationBg => "#FDE0DE";

    // Font sizes, smallest first

    public virtual int FontSize_S => 12;
    public virtual int FontSize_SM => 14;
    public virtual int FontSize_M => 16;
    public virtual int FontSize_L => 18;

    // Spacings and sizes

    public virtual FlexSpacing ScreenMargin => new FlexSpacing(10);

    /// <summary>
    /// Gap between stacked controls.
    /// </summary>
    public virtual int ControlMargin => 5;

    /// <summary>
    /// Width of the frame a widget's background shows around its controls.
    /// </summary>
    public virtual int ControlBorder => 2;

    public virtual int TextBoxPadding => 8;

    public virtual int IconSmall => 24;
    public virtual int IconSize => 32;
    public virtual int ThumbSmall => 36;
    public virtual int ThumbSize => 48;

    // Corners: a new instance on each get, since callers change the flags of the one they get

    public virtual int CornersRadiusSize => 6;
    public CornerRadius CornersAll => CornerRadius.All(CornersRadiusSize);
    public CornerRadius CornersTop => CornerRadius.Top(CornersRadiusSize);
    public CornerRadius CornersBottom => CornerRadius.Bottom(CornersRadiusSize);
    public CornerRadius CornersNone => CornerRadius.None;

    // Formats

    /// <summary>
    /// Used when the provider sets no date format; the same default the form loader uses.
    /// </summary>
    public virtual string DefaultDateTimeDisplayFormat => "dd-MM-yyyy HH:mm";
}
