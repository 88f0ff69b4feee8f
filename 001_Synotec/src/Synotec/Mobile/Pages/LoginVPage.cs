/*
 * Builds the login screen as one declarative tree: a scrolling column over a three-stop gradient,
 * holding a logo, a label, a group for choosing between direct and SSO sign-in, credential inputs,
 * two pickers, a verification-code box and a set of buttons. The constructor creates and adds the
 * tree once. Every control that other code needs carries a Name, and the public properties at the
 * end look it up by that name with Find on each read. Several controls, such as LoginIdLabel,
 * DirectLoginBtn and LoginBtn, get no text here, so other code is expected to fill them and to
 * decide which controls are shown.
 */
using System.Collections.Generic;
using Synotec.Mobile.UI;
using Synotec.Mobile.Utils;
using Size = Synotec.Common.ServiceModel.Screens.Size;

namespace Synotec.Mobile.Pages
{
    /// <summary>
    /// Page that only lays out the login controls. It holds no login logic, and the name-keyed
    /// accessors are the only surface other code uses to reach the controls.
    /// </summary>
    public class LoginVPage : VPage
    {
        /// <summary>
        /// Sets the background first and then attaches the content tree. After this constructor
        /// returns, the page holds exactly one copy of the tree built by NewRoot.
        /// </summary>
        public LoginVPage()
        {
            // Gradient stops sit at offsets 0, 0.5 and 1, at the start, middle and end of the
            // page, using the three default background colours from the VirtualUI.S settings. The
            // first colour, Color_DefaultBg1, is also the one the labels below pass to
            // TextColorForBackground when picking a fallback text colour, so changing it changes
            // their contrast.
            BgGradient = new List<GradientPoint>
            {
                new GradientPoint { Color = VirtualUI.S.Color_DefaultBg1, Offset = 0 },
                new GradientPoint { Color = VirtualUI.S.Color_DefaultBg2, Offset = 0.5 },
                new GradientPoint { Color = VirtualUI.S.Color_DefaultBg3, Offset = 1 }
            };

            // NewRoot is an expression-bodied property, so every read builds a brand-new tree. It
            // is read only here. A second read would add a duplicate set of controls with the same
            // names, and name lookups could then hit either copy.
            Add(NewRoot);
        }

        /// <summary>
        /// Names set in this tree must match the property names below exactly, because the
        /// accessors search with nameof(Property). Renaming a control or its property on one side
        /// only breaks that lookup. The scroller grows to fill the page and centres its single
        /// child vertically, so a short form sits in the middle and a tall one scrolls.
        /// </summary>
        VScrollLayout NewRoot => new VScrollLayout { Name = "Scroller",
            Flex = {Direction = FlexDirection.Column, Grow = 1f, Justify = FlexAlign.Center},
            Children =
            {
                new VLayout
                {
                    // Inner column that centres every control horizontally and keeps a 10-unit
                    // margin on all sides. The logo is capped at 400 wide and its height comes
                    // from a function instead of a fixed value, and the input boxes are fixed at
                    // 250 wide, which keeps the form narrow on wide screens.
                    Flex = { Direction = FlexDirection.Column, AlignItems = FlexAlign.Center, Margin = 10f.All(), Justify = FlexAlign.Center, Grow = 1f },
                    Children =
                    {
                        new VImage { Name = "LoginLogo", Path = "Assets/LoginLogo.png",
                            Flex = { Margin = 30f.Bottom(), HeightFn = () => VUtils.Fx(200), MaxWidth = 400 }
                        },

                        new VLabel {
                            Name = "LoginIdLabel",
                            Flex = { Margin = 10f.All() },
                            TextAlign = Align.Middle,
                            FontColor = VirtualUI.S.Color_ForgotLink ?? AppUtils.TextColorForBackground(VirtualUI.S.Color_DefaultBg1)
                        },

                        new VLayout
                        {
                            Name = "TypeSelectLayout",
                            Flex = { Direction = FlexDirection.Column, AlignItems = FlexAlign.Center, Margin = 10f.All(), Justify = FlexAlign.Center, MaxWidth = 400 },
                            Children =
                            {
                            new VLabel {
                                // Inside TypeSelectLayout, this explanatory label comes first,
                                // then DirectLoginBtn, then a divider row, then the SSO tile. The
                                // divider row is two growing 2-unit-high white bars at 0.25
                                // opacity on either side of the OrContinueWith text, so the bars
                                // stretch to fill whatever width the text leaves. The SSO tile is
                                // a fixed 150 by 50 box whose image stretches to fill it. Each
                                // text colour here uses Color_ForgotLink when it is not null.
                                // Otherwise it falls back to a colour computed from the first
                                // background stop.
                                Text = VirtualUI.T.MultipleAuthMethods, Flex = { Margin = 20f.LeftRight() },
                                TextAlign = Align.Middle,
                                FontColor = VirtualUI.S.Color_ForgotLink ?? AppUtils.TextColorForBackground(VirtualUI.S.Color_DefaultBg1)
                            },

                            new VButton { Name = "DirectLoginBtn", FontColor = "#FFFFFF", BgColor = VirtualUI.S.Color_SignInBtnBg, Size = Size.Large,
                                Flex = { Margin = 20f.TopBottom(), MinWidth = 250 }
                            },
                            new VLayout {
                                Flex = { Padding = 10f.All(), Wrap = FlexWrap.Wrap, AlignContent = FlexAlign.SpaceBetween, Justify = FlexAlign.Center },
                                Children =
                                {
                                    new VLayout { Opacity = 0.25, BgColor = "#FFFFFF", Flex = { AlignSelf = FlexAlign.Center, Grow = 1, Margin = 10f.Right(), Height = 2, Direction = FlexDirection.Column } },
                                    new VLabel { Text = VirtualUI.T.OrContinueWith, TextAlign = Align.Middle,
                                        FontColor = VirtualUI.S.Color_ForgotLink ?? AppUtils.TextColorForBackground(VirtualUI.S.Color_DefaultBg1),
                                        Flex = { AlignSelf = FlexAlign.Center } },
                                    new VLayout { Opacity = 0.25, BgColor = "#FFFFFF", Flex = { AlignSelf = FlexAlign.Center, Grow = 1, Margin = 10f.Left(), Height = 2 } }
                                }
                            },
                            new VLayout { Name = "SSOLoginLayout", CornerRadius = VirtualUI.S.CornersAll,
                                Flex = {Margin = 20f.Top(), Width = 150, Height = 50, AlignItems = FlexAlign.Center },
                                Children = {
                                    new VImage { Name = "SSOLoginImg", Flex = {Grow = 1f, AlignSelf = FlexAlign.Stretch}, }
                                }
                            },
                            }
                        },

                        new VTextBox { Name = "LoginIdBox", PlaceholderFn = v => VirtualUI.T.LoginId,
                            Flex = { Margin = 10f.Bottom(), Width = 250f }
                        },
                        new VTogglePasswordBox { Name = "TogglePasswordBox", PlaceholderFn = v => VirtualUI.T.Password,
                            Flex = { Margin = 10f.Bottom(), Width = 250f }
                        },
                        new VPicker { Name = "Contexts", PlaceholderFn = v => VirtualUI.T.Context,
                            Flex = { Margin = 10f.AllButTop(), Width = 250f }
                        },
                        new VPicker { Name = "Translations", PlaceholderFn = v => VirtualUI.T.Language,
                            Flex = { Padding = 10f.LeftRight(), Margin = 10f.AllButTop(), Width = 250f }
                        },
                        new VTextBox { Name = "TOTPBox", InputFormat = InputFormat.PinNumber, PlaceholderFn = v => VirtualUI.T.EnterVerificationCode,
                            Flex = { Margin = 10f.Bottom(), Width = 250f }
                        },
                        new VButton { Name = "LoginBtn", FontColor = "#FFFFFF", BgColor = VirtualUI.S.Color_SignInBtnBg, Size = Size.Large,
                            Flex = { Margin = 20f.Top(), MinWidth = 250 }
                        },
                        new VButton { Name = "UserBtn", TextFn = v => VirtualUI.T.ChangeUser, FontColor = "#FFFFFF", BgColor = VirtualUI.S.Color_NewUserBtnBg, Size = Size.Large,
                            Flex = { Margin = 10f.Top(), MinWidth = 250 }
                        },
                        new VButton { Name = "DemoBtn", TextFn = v => VirtualUI.T.SeeDemo, FontColor = "#FFFFFF", BgColor = VirtualUI.S.Color_SignInBtnBg, Size = Size.Large,
                            Flex = { Margin = 10f.Top(), MinWidth = 250 }
                        },
                        new VButton { Name = "TOTPDownloadBtn", TextFn = v => VirtualUI.T.DownloadAuthApp, BgColor = null, Size = Size.Small,
                            FontColor = VirtualUI.S.Color_ForgotLink ?? AppUtils.TextColorForBackground(VirtualUI.S.Color_DefaultBg1),
                            Flex = { Margin = 30f.Top(), MinWidth = 250 }
                        },
                        new VButton { Name = "ForgotPasswordBtn", TextFn = v => VirtualUI.T.ForgotPassword, BgColor = null, Size = Size.Small,
                            FontColor = VirtualUI.S.Color_ForgotLink ?? AppUtils.TextColorForBackground(VirtualUI.S.Color_DefaultBg1),
                            Flex = { Margin = 30f.Top(), MinWidth = 250 }
                        },
                    }
                }
            }
        };

        // <ref:Scroller> VScrollLayout
        public VScrollLayout Scroller => this.Find<VScrollLayout>(nameof(Scroller));
        // <ref:LoginLogo> VImage
        public VImage LoginLogo => this.Find<VImage>(nameof(LoginLogo));
        // <ref:LoginIdBox> VTextBox
        public VTextBox LoginIdBox => this.Find<VTextBox>(nameof(LoginIdBox));
        // <ref:TOTPBox> VTextBox
        public VTextBox TOTPBox => this.Find<VTextBox>(nameof(TOTPBox));
        // <ref:LoginIdLabel> VLabel
        public VLabel LoginIdLabel => this.Find<VLabel>(nameof(LoginIdLabel));
        // <ref:TypeSelectLayout> VLayout
        public VLayout TypeSelectLayout => this.Find<VLayout>(nameof(TypeSelectLayout));
        // <ref:TogglePasswordBox> VTogglePasswordBox
        public VTogglePasswordBox TogglePasswordBox => this.Find<VTogglePasswordBox>(nameof(TogglePasswordBox));
        // <ref:LoginBtn> VButton
        public VButton LoginBtn => this.Find<VButton>(nameof(LoginBtn));
        // <ref:SSOLoginBtn> VButton
        public VButton SSOLoginBtn => this.Find<VButton>(nameof(SSOLoginBtn));
        // <ref:SSOLoginLayout> VLayout
        public VLayout SSOLoginLayout => this.Find<VLayout>(nameof(SSOLoginLayout));
        // <ref:SSOLoginImg> VImage
        public VImage SSOLoginImg => this.Find<VImage>(nameof(SSOLoginImg));
        // <ref:DirectLoginBtn> VButton
        public VButton DirectLoginBtn => this.Find<VButton>(nameof(DirectLoginBtn));
        // <ref:UserBtn> VButton
        public VButton UserBtn => this.Find<VButton>(nameof(UserBtn));
        // <ref:DemoBtn> VButton
        public VButton DemoBtn => this.Find<VButton>(nameof(DemoBtn));
        // <ref:TOTPDownloadBtn> VButton
        public VButton TOTPDownloadBtn => this.Find<VButton>(nameof(TOTPDownloadBtn));
        // <ref:ForgotPasswordBtn> VButton
        public VButton ForgotPasswordBtn => this.Find<VButton>(nameof(ForgotPasswordBtn));
        // <ref:Translations> VPicker
        public VPicker Translations => this.Find<VPicker>(nameof(Translations));
        // <ref:Contexts> VPicker
        public VPicker Contexts => this.Find<VPicker>(nameof(Contexts));
    }
}
