/*
 * Builds a top navigation bar as a fixed tree of elements. The tree holds a row with a left button
 * group, a centred title area (text label or image) and a right button group, with a sync status
 * banner below. The accessor properties at the end locate elements with Find, whose childName
 * defaults to the calling member's name, so each property name must equal a Name set in the tree.
 * The background is drawn from BgColors, which by default returns the current title colours from
 * AppConfig. The bar's height depends on whether the sync message has text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Synotec.Common.ServiceModel.Screens;
using Synotec.Common.Utils;
using SyneLix.Utils;

namespace Synotec.Mobile.UI
{
    public class VNavBar : VLayout
    {
        public override bool SetNativeProperty([System.Runtime.CompilerServices.CallerMemberName] string propertyName = "")
        {
            // Any background-related property change redraws the background from all BgColors, the
            // corner radius and the border. When BgColors is empty, the base class handles the
            // property.
            if (propertyName.In("BgColors", "BgColor", "CornerRadius", "BorderWidth", "BorderColor") && BgColors.HasValues())
            {
                var colors = BgColors.Select(c => c.ToColor()).ToArray();
                NativeView.Background = new SyneLix.Utils.RadiusDrawable(colors, this.CornerRadius, BorderColor.ToColor(), BorderWidth);
                return true;
            }

            return base.SetNativeProperty(propertyName);
                    
        }

        /// <summary>
        /// This one-slot array is returned only when BgColorsFn is null.
        /// </summary>
        string[] _BgColors = new string[1];

        public VNavBar()  
        {
            Name = "NavBar";
            // When AppConfig.WebForm is set, the bar is excluded, so a parent VLayout neither
            // builds nor updates it.
            Excluded = AppConfig.WebForm != null; 
            // The function runs on every BgColors read, so the latest title colours are used each
            // time.
            this.BgColorsFn = () => new string[] { AppConfig.CurrentTitleColor1, AppConfig.CurrentTitleColor2, AppConfig.CurrentTitleColor3 };


            // A height of 65 is the 40 of the button row plus the 25 of the sync banner; without
            // sync text the bar is just the 40 row.
            this.Flex = new FlexSettings
            {
                HeightFn = () => SyncMessage.Text.HasValue() ? 65 : 40,
                Width = 1,
                Shrink = 0,
                AlignItems = FlexAlign.Center,
                PreemptLayout = FlexPreempt.ChildrenRecurse,
                Direction = FlexDirection.Column,
            };

            // The first child is the button and title row; the second is the sync banner, which
            // starts excluded.
            AddRange(new List<VLayout>() {

                new VLayout() {

                    Children = {
                        new VLayout() {
                            // These Name values must stay in step with the accessor property names
                            // below, or Find returns null.
                            Name = "NavLeftButtons",
                            Flex = { Width = 0.5f, Justify = FlexAlign.Start, AlignItems = FlexAlign.Center, Margin = FlexExtensions.Left(8, 0, 0, 0) },
                            Children = {
                                new VButton(){ Name = "LeftBtn0" , Size = Size.NavBar, Flex = { Margin = FlexExtensions.Right(5, 0, 0, 0), MinWidthFn = () => LeftBtn0.Icon.HasValue() ? LeftBtn0.IconSize : 0 } },
                                new VButton(){ Name = "LeftBtn1" , Size = Size.NavBar, Flex = { Margin = FlexExtensions.Right(5, 0, 0, 0), MinWidthFn = () => LeftBtn1.Icon.HasValue() ? LeftBtn1.IconSize : 0 } },
                            }
                        },

                        new VLayout() {
                            Flex = { Height = 40, Margin = FlexExtensions.LeftRight(10, 0, 0), MaxWidth = VirtualUI.D.IsWide ? 0.6f : 0.4f, Padding = FlexExtensions.TopBottom(1, 0, 0), Justify = FlexAlign.Center, AlignItems = FlexAlign.Center, Shrink = 0 },
                            Children = {
                                new VLabel(){ Name = "Title", FontSize = AppConfig.Styles.FontSize_L, FontStyle = FontStyle.Bold, FontColorFn = v => AppConfig.CurrentTitleTextColor, MaxLines = 1 },
                                new VImage(){ Name = "TitleImage", Flex = { Height = 0.95f}, Visible = false } // Allows showing an image for app title too
                            }
                        },

                        new VLayout() {
                            Name = "NavRightButtons",
                            Flex = { Width = 0.5f, Justify = FlexAlign.End, AlignItems = FlexAlign.Center, Margin = FlexExtensions.Right(8, 0, 0, 0) },
                            Children = {
                                new VButton(){ Name = "RightBtn0" , Size = Size.NavBar, Flex = { Margin = FlexExtensions.Left(5, 0, 0, 0), MinWidthFn = () => RightBtn0.Icon.HasValue() ? RightBtn0.IconSize : 0 } },
                                new VButton(){ Name = "RightBtn1" , Size = Size.NavBar, Flex = { Margin = FlexExtensions.Left(5, 0, 0, 0), MinWidthFn = () => RightBtn1.Icon.HasValue() ? RightBtn1.IconSize : 0 } },
                            }
                        },
                    }
                },

                new VLayout() {
                    Name = "SyncStatusBanner",
                    Excluded = true,
                    BgColor = "#808080",
                    VisibleFn = v => this.SyncMessage.Text.HasValue() ? true : false,
                    
					Flex = { Width = 1, Height = 25,Justify = FlexAlign.Center, AlignItems = FlexAlign.Center },
					         
                    Children = {
                        new VImage(){ Name = "SyncBannerImage", Flex = { Height = 16, AlignSelf = FlexAlign.Center, Margin = FlexExtensions.LeftRight(5, 0, 0)}},
                        new VLabel(){ Name = "SyncMessage", FontColor = "#FFFFFF", FontStyle = FontStyle.Bold, TextAlign = Align.Middle },
                    },
                },
            });
        }

        public string[] BgColors
        {
            // While BgColorsFn is set, a value assigned through the setter is stored but not
            // returned.
            get => BgColorsFn?.Invoke() ?? _BgColors;
            set => this.AssignAndSet(ref _BgColors, value);
        }

        public Func<string[]> BgColorsFn { get; set; }

        /// <summary>
        /// With no argument, Find receives "NavLeftButtons" as the name, and likewise for each
        /// accessor below.
        /// </summary>
        public VLayout NavLeftButtons => this.Find<VLayout>();
        public VLayout NavRightButtons => this.Find<VLayout>();

        public VLayout SyncStatusBanner => this.Find<VLayout>();
        /// <summary>
        /// Each access searches the tree again; HeightFn and the banner's VisibleFn both read
        /// SyncMessage.
        /// </summary>
        public VLabel SyncMessage => this.Find<VLabel>();
        public VImage SyncBannerImage => this.Find<VImage>();
        public VLabel Title => this.Find<VLabel>();
        public VImage TitleImage => this.Find<VImage>();
        /// <summary>
        /// The button MinWidthFn lambdas call these accessors, so a button reserves its icon size
        /// as minimum width only while it has an icon, and 0 otherwise.
        /// </summary>
        public VButton LeftBtn0 => this.Find<VButton>();
        public VButton LeftBtn1 => this.Find<VButton>();
        public VButton RightBtn0 => this.Find<VButton>();
        public VButton RightBtn1 => this.Find<VButton>();
    }
}
