/*
 * Builds a scrollable settings page around a white card at most 700 wide. The card holds the
 * user's details, a password-change section, device-dependent option check boxes, a sync button
 * with upload status, a language picker, an app-recording section and a log-out button, with a
 * version label below it. Many parts compute text, colour or visibility through callbacks that
 * read AppConfig, while device-specific rows are excluded when the tree is built. Typed accessors
 * let other code reach each named element, and the page attaches no handlers itself.
 */
using System;
using System.Linq;
using Synotec.Common.Utils;
using Synotec.Mobile.UI;
using static Synotec.Mobile.UI.VirtualUI;
using static Synotec.Mobile.UI.HtmlVirtualLayoutCommands;
using Size = Synotec.Common.ServiceModel.Screens.Size;

namespace Synotec.Mobile.Pages;

public class SettingsVPage : VPage
{
    /// <summary>
    /// Width callback for the caption labels in the detail rows. It returns NaN when the device
    /// reports itself as wide and 1 otherwise, reading AppConfig.DeviceInfo.IsWide on every call
    /// rather than once.
    /// </summary>
    float DetailsWrap() => AppConfig.DeviceInfo.IsWide ? float.NaN : 1f;

    /// <summary>
    /// Adds the tree from NewRoot once; since NewRoot is a getter, reading it again would build a
    /// second tree that was never added.
    /// </summary>
    public SettingsVPage()
    {
        Add(NewRoot);
    }

    /// <summary>
    /// Dividers are 1.1-high layouts filled with #D3D3D3. Each detail row wraps and spreads its
    /// caption and value apart, with the caption width taken from DetailsWrap. The version label
    /// sits outside the card, right-aligned, and shows "v" plus FullAppVersion, or "v" plus
    /// AppVersion when DeviceInfo is null.
    /// </summary>
    VScrollLayout NewRoot => new() { Flex = { Direction = FlexDirection.Column, Grow = 1 }, Children = { new VLayout { Flex = { Direction = FlexDirection.Column, Margin = S.ScreenMargin, AlignItems = FlexAlign.Center }, Children = {
        new VLayout { Flex = { Direction = FlexDirection.Column, Padding = FlexExtensions.All(10), AlignItems = FlexAlign.Center, MaxWidth = 700 }, CornerRadius = S.CornersAll, BgColor = "#FFFFFF", Children = {
            new VLabel { FontSize = S.FontSize_L, FontStyle = FontStyle.Bold, TextFn = v => T.YourDetails },
            new VLayout { Flex = { Wrap = FlexWrap.Wrap, Justify = FlexAlign.SpaceBetween, Margin = FlexExtensions.TopBottom(3, 0, 0) }, Children = {
                new VLabel { FontSize = S.FontSize_SM, TextFn = v => T.Company, FontStyle = FontStyle.Bold, Flex = { WidthFn = DetailsWrap }},
                new VLabel("Company") { FontSize = S.FontSize_SM, TextFn = v => AppConfig.Provider.Name},
            }},
            new VLayout { Flex = { Wrap = FlexWrap.Wrap, Justify = FlexAlign.SpaceBetween, Margin = FlexExtensions.TopBottom(3, 0, 0) }, Children = {
                new VLabel { FontSize = S.FontSize_SM, TextFn = v => T.FirstName, FontStyle = FontStyle.Bold, Flex = { WidthFn = DetailsWrap }},
                new VLabel("FirstName") { FontSize = S.FontSize_SM},
            }},
            new VLayout { Flex = { Wrap = FlexWrap.Wrap, Justify = FlexAlign.SpaceBetween, Margin = FlexExtensions.TopBottom(3, 0, 0) }, Children = {
                new VLabel { FontSize = S.FontSize_SM, TextFn = v => T.LastName, FontStyle = FontStyle.Bold, Flex = { WidthFn = DetailsWrap }},
                new VLabel("LastName") { FontSize = S.FontSize_SM},
            }},
            new VLayout { Flex = { Wrap = FlexWrap.Wrap, Justify = FlexAlign.SpaceBetween, Margin = FlexExtensions.TopBottom(3, 0, 0) }, Children = {
                new VLabel { FontSize = S.FontSize_SM, TextFn = v => T.LoginId, FontStyle = FontStyle.Bold, Flex = { WidthFn = DetailsWrap }},
                new VLabel("LoginId") { FontSize = S.FontSize_SM},
            }},
            new VLayout { Name = "ChangePasswordLayout", Flex = { Direction = FlexDirection.Column, Width = Width_100 }, Children = {
                new VLayout { Flex = { Margin = FlexExtensions.TopBottom(6, 0, 0), Height = 1.1f }, BgColor = "#D3D3D3" },
                new VLayout { Flex = { Direction = FlexDirection.Row, AlignItems = FlexAlign.Center}, Children = {
                    new VLabel { Name = "ChangePasswordLabel", FontSize = S.FontSize_L, FontStyle = FontStyle.Bold, TextFn = v => T.ChangePassword },
                    new VImage("PasswordPolicyImg") { Path = "Assets/QuestionCircle.png", Flex = { Width = 18, Height = 18, Margin = FlexExtensions.Left(5, 0, 0, 0) }}
                }},
                new VTogglePasswordBox("NewPassword") { 
                    Flex = { Margin = FlexExtensions.TopBottom(3, 0, 0) },
                    BorderColor = "#D3D3D3",
                    BorderWidth = 1,
                    PlaceholderFn = v => T.Password
                },
                new VTogglePasswordBox("ConfirmPassword") { 
                    Flex = { Margin = FlexExtensions.TopBottom(3, 0, 0) },
                    BorderColor = "#D3D3D3",
                    BorderWidth = 1,
                    PlaceholderFn = v => T.ConfirmPassword
                },
                new VButton { Name = "ChangePasswordBtn", TextFn = v => T.ChangePassword, BgColor = S.Color_DefaultBtnBg, Size = Size.Large, Flex = { Width = Width_100 } } }},
            new VLayout { Flex = { Margin = FlexExtensions.TopBottom(6, 0, 0), Height = 1.1f }, BgColor = "#D3D3D3" },

            new VLabel { TextFn = v => T.Options, FontSize = S.FontSize_L, FontStyle = FontStyle.Bold, Flex = { Margin = FlexExtensions.Bottom(6, 0, 0, 0) }},
            new VLayout { Excluded = D.OS != Common.DeviceOS.Windows || D.IsTouchEnabled, Flex = { Width = Width_100, AlignItems = FlexAlign.Center, Margin = FlexExtensions.TopBottom(3, 0, 0) }, Children = {
                new VCheckBox("ShowScrollbars") { Flex = { Margin = FlexExtensions.Right(8, 0, 0, 0) }},
                new VLabel { FontSize = S.FontSize_SM, TextFn = v => T.ShowScrollbars, FontStyle = FontStyle.Bold },
            }},
            new VLayout { Excluded = !(D.OS == Common.DeviceOS.Android), Flex = { Width = Width_100, AlignItems = FlexAlign.Center, Margin = FlexExtensions.TopBottom(3, 0, 0) }, Children = {
                new VCheckBox("BasicCamera") { Flex = { Margin = FlexExtensions.Right(8, 0, 0, 0) }},
                new VLabel { FontSize = S.FontSize_SM, TextFn = v => T.BasicCamera, FontStyle = FontStyle.Bold, Flex = { Grow = 1 }},
            }},
            new VLayout { Name = "RememberAnswersLayout", Flex = { Width = Width_100, AlignItems = FlexAlign.Center, Margin = FlexExtensions.TopBottom(3, 0, 0) }, Children = {
                new VCheckBox("RememberAnswers") { Flex = { Margin = FlexExtensions.Right(8, 0, 0, 0) }},
                new VLabel { FontSize = S.FontSize_SM, TextFn = v => T.RememberAnswers, FontStyle = FontStyle.Bold, Flex = { Grow = 1 } },
            }},
            new VLayout { Excluded = D.OS != Common.DeviceOS.Windows, Flex = { Width = Width_100, AlignItems = FlexAlign.Center, Margin = FlexExtensions.TopBottom(3, 0, 0) }, Children = {
                new VCheckBox("CloseOnExit") { Flex = { Margin = FlexExtensions.Right(8, 0, 0, 0) }},
                new VLabel { FontSize = S.FontSize_SM, TextFn = v => T.CloseOnExit, FontStyle = FontStyle.Bold, Flex = { Grow = 1 } },
            }},

            new VLayout { Flex = { Margin = FlexExtensions.TopBottom(6, 0, 0), Height = 1.1f }, BgColor = "#D3D3D3" },
            new VLabel { TextFn = v => T.DataSyncStatus, FontSize = S.FontSize_L, FontStyle = FontStyle.Bold, Flex = { Margin = FlexExtensions.TopBottom(3, 0, 0) } },
            new VButton { Name = "ForceSyncBtn", Icon = Common.ServiceModel.Screens.SystemIcon.Sync.ToString(), IconTint = "#FFFFFF",  TextFn = v => T.CheckForUpdates, FontColor = "#FFFFFF", BgColor = S.Color_DefaultBtnBg, Size = Size.Large, Flex = { Margin = FlexExtensions.TopBottom(3, 0, 0), Width = Width_100 } },
            new VLabel("UploadStatus") { FontSize = S.FontSize_S, TextAlign = Align.Left },
            new VLayout { Name = "LanguageLayout", Flex = { Direction = FlexDirection.Column, Width = Width_100, Margin = FlexExtensions.Bottom(8, 0, 0, 0)}, Children = {
                new VLayout { Flex = { Margin = FlexExtensions.TopBottom(6, 0, 0), Height = 1.1f }, BgColor = "#D3D3D3" },
                new VLabel { TextFn = v => T.Language, FontSize = S.FontSize_L, FontStyle = FontStyle.Bold, Flex = { Margin = FlexExtensions.TopBottom(3, 0, 0) } },
                new VPicker("LanguagePicker") { Flex = { Width = Width_100, Height = 44 } } } },
            new VLayout { Name = "AppRecordingLayout", Excluded = true, Flex = { Direction = FlexDirection.Column, Width = Width_100, Margin = FlexExtensions.Bottom(8, 0, 0, 0)}, Children = {
                new VLayout { Flex = { Margin = FlexExtensions.TopBottom(6, 0, 0), Height = 1.1f }, BgColor = "#D3D3D3" },
                new VLabel { TextFn = v => T.AppRecording, FontSize = S.FontSize_L, FontStyle = FontStyle.Bold, Flex = { Margin = FlexExtensions.TopBottom(3, 0, 0) } },
                new VTextBox { Name="AppRecordingName", FontSize = S.FontSize_S, PlaceholderFn = o => T.RecordingName, VisibleFn = (Func<VVisualElement,bool>)(o => AppConfig.Recorder == null), BorderColor = "#D3D3D3", BorderWidth = 1, Flex = { Margin = FlexExtensions.TopBottom(3, 0, 0) } },
                new VButton { 
                    Name = "AppRecordingBtn", 
                    TextFn = o => AppConfig.Recorder == null ? "Start Recording" : "Stop Recording", 
                    BgColorFn = o => AppConfig.Recorder == null ? S.Color_GreenBtnBg : S.Color_RedBtnBg, 
                    FontColor = "#FFFFFF", 
                    Size = Size.Small,
                    Flex = { Margin = FlexExtensions.TopBottom(3, 0, 0), Width = Width_100 } 
                }}},

            new VLayout { Flex = { Margin = FlexExtensions.TopBottom(6, 0, 0), Height = 1.1f }, BgColor = "#D3D3D3" },
            new VButton { Name = "LogOutBtn", TextFn = v => T.LogOut, FontColor = "#FFFFFF", BgColor = S.Color_LogOutBtnBg.HasValue() ? S.Color_LogOutBtnBg : S.Color_RedBtnBg, Size = Size.Large, Flex = { Margin = FlexExtensions.TopBottom(10, 0, 0), Width = Width_100 }}}},
            new VLabel { TextFn = v => AppConfig.DeviceInfo == null ? "v" + AppConfig.AppVersion : "v" + AppConfig.FullAppVersion, FontStyle = FontStyle.Italic, FontSize = S.FontSize_S, TextAlign = Align.Right, Flex = { Margin = FlexExtensions.All(10) } },
        }}
    } };

    /// <summary>
    /// These are detail values beside bold captions. Only Company gets its text here, from
    /// AppConfig.Provider.Name, while FirstName, LastName and LoginId are built with no text. Each
    /// accessor's name matches the Name given to one element in the tree, and since several share a
    /// type, the type alone does not pick the element.
    /// </summary>
    public VLabel Company => Find<VLabel>();
    public VLabel FirstName => Find<VLabel>();
    public VLabel LastName => Find<VLabel>();
    public VLabel LoginId => Find<VLabel>();

    /// <summary>
    /// Question-mark image placed after the Change Password heading, 18 by 18 with a small left
    /// margin.
    /// </summary>
    public VImage PasswordPolicyImg => Find<VImage>();
    /// <summary>
    /// Groups the section's own divider, heading, both password boxes and the change button, so
    /// this one layout covers the whole password section.
    /// </summary>
    public VLayout ChangePasswordLayout => Find<VLayout>();
    public VLabel ChangePasswordLabel => Find<VLabel>();
    /// <summary>
    /// Both boxes are bordered toggle password boxes whose placeholders come from T.Password and
    /// T.ConfirmPassword.
    /// </summary>
    public VTogglePasswordBox NewPassword => Find<VTogglePasswordBox>();
    public VTogglePasswordBox ConfirmPassword => Find<VTogglePasswordBox>();
    public VButton ChangePasswordBtn => Find<VButton>();

    /// <summary>
    /// Its row exists only on Windows devices without touch input; on other devices the row is
    /// excluded when the tree is built.
    /// </summary>
    public VCheckBox ShowScrollbars => Find<VCheckBox>();
    /// <summary>
    /// Its row is excluded on every device except Android.
    /// </summary>
    public VCheckBox BasicCamera => Find<VCheckBox>();
    /// <summary>
    /// Unlike the other option rows, this row has a Name and no device condition, so it is the one
    /// option row reachable as a whole.
    /// </summary>
    public VLayout RememberAnswersLayout => Find<VLayout>();
    public VCheckBox RememberAnswers => Find<VCheckBox>();
    /// <summary>
    /// Its row exists only on Windows.
    /// </summary>
    public VCheckBox CloseOnExit => Find<VCheckBox>();

    /// <summary>
    /// Includes its own leading divider and heading above the 44-high picker, so the divider goes
    /// with the section.
    /// </summary>
    public VLayout LanguageLayout => Find<VLayout>();
    public VPicker LanguagePicker => Find<VPicker>();
    /// <summary>
    /// Full-width button with a white sync icon and white text on the default button colour,
    /// labelled from T.CheckForUpdates.
    /// </summary>
    public VButton ForceSyncBtn => Find<VButton>();
    /// <summary>
    /// Small left-aligned label under the sync button, with no text set in the tree.
    /// </summary>
    public VLabel UploadStatus => Find<VLabel>();
    /// <summary>
    /// Its background is chosen once when the tree is built: S.Color_LogOutBtnBg when HasValue()
    /// holds for it, otherwise S.Color_RedBtnBg.
    /// </summary>
    public VButton LogOutBtn => Find<VButton>();
    
    /// <summary>
    /// Built with Excluded set to true on every device, unlike the option rows, whose exclusion
    /// depends on the OS.
    /// </summary>
    public VLayout AppRecordingLayout => Find<VLayout>();
    /// <summary>
    /// Visible only while AppConfig.Recorder is null; the callback is cast to
    /// Func&lt;VVisualElement,bool&gt; before it is assigned.
    /// </summary>
    public VTextBox AppRecordingName => Find<VTextBox>();
    /// <summary>
    /// Text and colour follow AppConfig.Recorder: null gives a green "Start Recording", non-null
    /// gives a red "Stop Recording", matching the name box, which hides once Recorder is set.
    /// </summary>
    public VButton AppRecordingBtn => Find<VButton>();
}
