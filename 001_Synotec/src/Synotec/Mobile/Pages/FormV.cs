/*
 * Defines the form screen. The page holds a scrolling tab strip above a content host, and the
 * views that go into that host are a start view with form details and completion history, an end
 * view with two upload buttons, a validation view with a list of items, and a widget host with a
 * header over a scrolled column of form widgets. The page's constructor adds only the tab strip
 * and the host. The other views name themselves in their own constructors, and the page's
 * shortcuts find them by those names once they are in its tree. Widget lookups on the page go
 * through WidgetHost.Widgets, and on detach the widget host detaches every widget before its own
 * base detach runs.
 */
using Synotec.Common;
using Synotec.Mobile.Pages.FormWidgets;
using Synotec.Mobile.UI;
using Size = Synotec.Common.ServiceModel.Screens.Size;

namespace Synotec.Mobile.Pages
{
    /// <summary>
    /// Exposes its named content host through the ContentHost override, and the views placed there
    /// are reached through the shortcuts below.
    /// </summary>
    public class FormVPage : VPage
    {
        // Layout structure
        private VLayout NewRoot => new VLayout
        {

            Flex =
            {
                Direction = FlexDirection.Column,
                Grow = 1,
            },

            Children =
            {
                new VScrollLayout
                {
                    // The tab strip sits in a scroll layout so that the tabs can be scrolled when
                    // they do not fit.
                    Name = "TabScroller",
                    Flex =
                    {
                        PreemptLayout = FlexPreempt.Self,
                        AlignItems = FlexAlign.End
                    },

                    Children =
                    {
                        new VTabLayout
                        {
                            // PagesTab is the only child of TabScroller.
                            Name = "PagesTab",
                            Flex = { MinWidth = 1 }
                        }
                    }
                },

                new VRootLayout
                {
                    Name = "ContentHost",
                    Flex =
                    {
                        Direction = FlexDirection.Column,
                        Grow = 1
                    }

                }
            }
        };

        // Element shortcuts
        public VTabLayout PagesTab =>
            Find<VTabLayout>("PagesTab");

        /// <summary>
        /// Both the tab strip and its scroller are exposed, so callers can change the tabs and the
        /// scroll position separately.
        /// </summary>
        public VScrollLayout TabScroller =>
            Find<VScrollLayout>("TabScroller");

        /// <summary>
        /// The base page type declares ContentHost, and this page answers it with the VRootLayout
        /// named in NewRoot.
        /// </summary>
        public override VRootLayout ContentHost =>
            Find<VRootLayout>("ContentHost");

        /// <summary>
        /// This name is set in the FormStartVView constructor rather than in NewRoot, so the lookup
        /// only matches after such a view has been placed inside this page.
        /// </summary>
        public FormStartVView FormStartView =>
            Find<FormStartVView>("FormStartView");

        public FormEndVView FormEndView =>
            Find<FormEndVView>("FormEndView");

        /// <summary>
        /// Matches the name set in the FormValidationVView constructor.
        /// </summary>
        public FormValidationVView FormValidationView =>
            Find<FormValidationVView>("FormValidationView");

        /// <summary>
        /// Matches the name "WidgetHost" set in the FormWidgetHostVView constructor; both GetWidget
        /// overloads go through it.
        /// </summary>
        public FormWidgetHostVView WidgetHost =>
            Find<FormWidgetHostVView>("WidgetHost");

        /// <summary>
        /// Returns the first widget in Widgets order whose Name equals the argument, so with
        /// duplicate names the earliest one wins. The as cast gives null both when no widget
        /// matches and when the match is not a T.
        /// </summary>
        public T? GetWidget<T>(string name) where T : FormVWidget =>
            WidgetHost.Widgets
                .FirstOrDefault(w => w.Name == name) 
                as T;


        /// <summary>
        /// Copies Widgets into a list and indexes it, so an index outside 0 to Count-1 throws
        /// ArgumentOutOfRangeException instead of returning null. A widget of the wrong type still
        /// yields null.
        /// </summary>
        public T? GetWidget<T>(int index) where T : FormVWidget =>
            WidgetHost.Widgets.ToList()[index] as T;


        /// <summary>
        /// Adds only the tab strip and the content host; the views below are not created here.
        /// </summary>
        public FormVPage()
        {
            // Create inner layout from NewRoot
            Add(NewRoot);
        }


    }

    // =========================================================================

    public class FormStartVView : VScrollLayout
    {
        // Layout structure
        private VLayout NewRoot => new VLayout
        {
            Flex = new FlexSettings
            {
                Direction = FlexDirection.Column,
                Margin = 30.Top()
            },
            Children =
            {
                new VImage
                {
                    // The logo image and the name label have opposite Visible conditions, so
                    // exactly one of them shows, depending on HasLogo.
                    Path = VirtualUI.P.LogoPath,
                    Visible = VirtualUI.P.HasLogo,
                    Flex = new FlexSettings(float.NaN, 44) // aspect ratio is calculated automatically
                },

                new VLabel
                {
                    Text = VirtualUI.P.Name,
                    TextAlign = Align.Middle,
                    Visible = !VirtualUI.P.HasLogo,
                    FontStyle = FontStyle.Bold,
                    Flex =
                    {
                        Margin = 8.Top()
                    }
                },

                new VLabel("FormName")
                {
                    FontStyle = FontStyle.Bold,
                    FontSize = VirtualUI.S.FontSize_L,
                    TextAlign = Align.Middle,
                    Flex =
                    {
                        Margin = 30.Top()
                    }
                },

                new VLabel("FormVersion")
                {
                    FontSize = VirtualUI.S.FontSize_S,
                    TextAlign = Align.Middle,
                    Flex =
                    {
                        Margin = new FlexSpacing(0, 8, 0, 30)
                    }
                },

                new VLayout("HistoryBox")
                {
                    Flex =
                    {
                        Wrap = FlexWrap.Wrap,
                        Width = 1,
                    },

                    Children =
                    {
                        new VLabel
                        {
                            // HistoryBox wraps and every label in it is half its width, so the six
                            // labels form three lines, each with a bold caption on the left and
                            // its value on the right.
                            Text = VirtualUI.T.CompletedBy,
                            FontStyle = FontStyle.Bold,
                            FontSize = VirtualUI.S.FontSize_S,
                            Flex = { Width = 0.50f, Margin = new FlexSpacing(15, 5) },

                        },

                        new VLabel("CompletedBy")
                        {
                            FontSize = VirtualUI.S.FontSize_S,
                            Flex = { Width = 0.50f, Margin = new FlexSpacing(15, 5) }
                        },

                        new VLabel
                        {
                            Text = VirtualUI.T.StartedAt,
                            FontStyle = FontStyle.Bold,
                            FontSize = VirtualUI.S.FontSize_S,
                            Flex = { Width = 0.50f, Margin = new FlexSpacing(15, 5) },
                        },

                        new VLabel("StartedAt")
                        {
                            FontSize = VirtualUI.S.FontSize_S,
                            Flex = { Width = 0.50f, Margin = new FlexSpacing(15, 5) }
                        },

                        new VLabel {
                            Text = VirtualUI.T.CompletedAt,
                            FontStyle = FontStyle.Bold,
                            FontSize = VirtualUI.S.FontSize_S,
                            Flex = { Width = 0.50f, Margin = new FlexSpacing(15, 5) },
                        },

                        new VLabel("CompletedAt")
                        {
                            FontSize = VirtualUI.S.FontSize_S,
                            Flex = { Width = 0.50f, Margin = new FlexSpacing(15, 5) }
                        },
                    },
                },

                new VImage
                {
                    Path = "Assets/LeftRight.png",
                    Flex = { Width = 0.8f, MinHeight = 100, Margin = 100.Top(), AlignSelf = FlexAlign.Center }
                },

                new VLabel
                {
                    Text = VirtualUI.T.LeftRight,
                    TextAlign = Align.Middle,
                    FontStyle = FontStyle.Italic,
                    FontSize = VirtualUI.S.FontSize_S,
                    Flex =
                    {
                        Margin = 8.Top()
                    }
                }
            }
        };

        /// <summary>
        /// Shortcuts find labels by the names passed to their constructors in NewRoot.
        /// </summary>
        public VLabel FormName => Find<VLabel>("FormName");
        public VLabel FormVersion => Find<VLabel>("FormVersion");
        public VLayout HistoryBox => Find<VLayout>("HistoryBox");
        public VLabel CompletedByLabel => Find<VLabel>("CompletedByLabel");
        public VLabel CompletedBy => Find<VLabel>("CompletedBy");
        public VLabel StartedAtLabel => Find<VLabel>("StartedAtLabel");
        public VLabel StartedAt => Find<VLabel>("StartedAt");
        public VLabel CompletedAtLabel => Find<VLabel>("CompletedAtLabel");
        public VLabel CompletedAt => Find<VLabel>("CompletedAt");

        /// <summary>
        /// Replaces Flex with a new FlexSettings as a whole, then sets its name and look before
        /// adding its content.
        /// </summary>
        public FormStartVView()
        {

            Flex = new FlexSettings
            {
                Direction = FlexDirection.Column,
                Grow = 1,
                Margin = 10.Bottom()
            };

            // This name is what FormVPage.FormStartView looks up.
            Name = "FormStartView";
            BgColor = "#FFFFFF";
            CornerRadius = VirtualUI.S.CornersNone;

            // Create inner layout from NewRoot
            Add(NewRoot);
        }
    }

    // =========================================================================

    public class FormEndVView : VScrollLayout
    {
        // Layout structure
        private VLayout NewRoot => new VLayout
        {
            BgColor = "#FFFFFF",
            Flex = new FlexSettings
            {
                Direction = FlexDirection.Column,
                Grow = 1,
                AlignItems = FlexAlign.Center,
                Margin = 30.Top()
            },
            Children =
            {
                new VImage
                {
                    // Same logo-or-name pair as in the start view, but here the name label also
                    // gets the medium font size.
                    Path = VirtualUI.P.LogoPath,
                    Visible = VirtualUI.P.HasLogo,
                    Flex = new FlexSettings(float.NaN, 44) // aspect ratio is calculated automatically
                },

                new VLabel
                {
                    Text = VirtualUI.P.Name,
                    TextAlign = Align.Middle,
                    Visible = !VirtualUI.P.HasLogo,
                    FontStyle = FontStyle.Bold,
                    FontSize = VirtualUI.S.FontSize_M,
                    Flex =
                    {
                        Margin = 8.Top()
                    }
                },

                new VLabel("EndDescription")
                {
                    FontStyle = FontStyle.Bold,
                    TextAlign = Align.Middle,
                    Flex =
                    {
                        Margin = 30.Top()
                    }
                },

                new VButton("UploadBtn")
                {
                    Size = Size.Large,
                    BgColor = VirtualUI.S.Color_DefaultBtnBg,
                    Flex = { Margin = 30.All() }
                },

                new VButton("UploadAndPrintBtn")
                {
                    Size = Size.Large,
                    BgColor = VirtualUI.S.Color_DefaultBtnBg,
                    Flex = { Margin = 30.All() }
                }
            }
        };

        /// <summary>
        /// The two upload buttons are created without text, so whatever uses them sets their
        /// labels.
        /// </summary>
        public VLabel EndDescription => Find<VLabel>("EndDescription");
        public VButton UploadBtn => Find<VButton>("UploadBtn");
        public VButton UploadAndPrintBtn => Find<VButton>("UploadAndPrintBtn");

        /// <summary>
        /// Mirrors the start view: it replaces Flex, names itself and then adds its tree.
        /// </summary>
        public FormEndVView()
        {

            Flex = new FlexSettings
            {
                Direction = FlexDirection.Column,
                Grow = 1,
                Margin = 10.Bottom()
            };

            // This name is what FormVPage.FormEndView looks up.
            Name = "FormEndView";
            BgColor = "#FFFFFF";
            CornerRadius = VirtualUI.S.CornersNone;

            // Create inner layout from NewRoot
            Add(NewRoot);
        }
    }

    // =========================================================================

    public class FormWidgetHostVView : VLayout
    {
        // Layout structure
        private List<VVisualElement> NewRoot() => new List<VVisualElement>
        {
            new FormWidgetHostHeaderVView
            {
                // The header opts out of the column's growth through its own preempt setting,
                // while the widget scroller below grows to take the rest of the height.
                Name = "Header",
                Flex = { PreemptLayout = FlexPreempt.Self }
            },

            new VScrollLayout
            {
                Name = "WidgetScroller",
                Flex =
                {
                    Direction = FlexDirection.Column,
                    Grow = 1,
                },

                Children =
                {
                    new VLayout
                    {
                        // Widgets are searched from this layout downward, so they count only when
                        // they are added here or inside its descendants.
                        Name = "WidgetsInnerLayout",
                        Flex =
                        {
                            Direction = FlexDirection.Column,
                            Margin = 10.Bottom(),
                            Width = 1,
                        }
                    }
                }
            },
        };


        // Element shortcuts
        public FormWidgetHostHeaderVView Header => Find<FormWidgetHostHeaderVView>("Header");
        /// <summary>
        /// Shortcuts find the header, scroller and inner layout by the names set in NewRoot.
        /// </summary>
        public VScrollLayout WidgetScroller => Find<VScrollLayout>("WidgetScroller");
        public VLayout WidgetsInnerLayout => Find<VLayout>("WidgetsInnerLayout");

        /// <summary>
        /// Walks the inner layout's descendants on every read and returns a list with no caching,
        /// so it reflects the widgets present at that moment.
        /// </summary>
        public IReadOnlyList<FormVWidget> Widgets => 
            WidgetsInnerLayout.ChildrenOfTypeRecurse<FormVWidget>();

        /// <summary>
        /// Detaches every widget found under the inner layout before the host's own detach runs.
        /// </summary>
        public override void OnDetach()
        {
            // Widgets is read once for this check and again for the loop, so the tree is walked
            // twice.
            if (Widgets is not null) 
            {
                foreach (var w in Widgets)
                {
                    w.Detach();
                }
            }

            // The base detach runs last, after the widgets have been handled.
            base.OnDetach();
        }

        /// <summary>
        /// Names itself, then sets the corner style and layout before adding its children.
        /// </summary>
        public FormWidgetHostVView()
        {
            // This name is what FormVPage.WidgetHost and both GetWidget overloads depend on.
            Name = "WidgetHost";
            CornerRadius = VirtualUI.S.CornersNone;
            Flex = new FlexSettings
            {
                Direction = FlexDirection.Column,
                Grow = 1
            };

            // NewRoot returns two sibling elements, and AddRange puts them straight into this
            // host, with no wrapping layout around them as in the other views.
            AddRange(NewRoot());
        }
    }

   

    /// <summary>
    /// The header row has a centred title that grows, a fixed-size language picker and a small
    /// delete button.
    /// </summary>
    public class FormWidgetHostHeaderVView : VLayout
    {
        // Layout structure
        private VLayout NewRoot => new VLayout
        {
            Flex =
            {
                Grow = 1,
                AlignItems = FlexAlign.Center,
            },

            Children =
            {
                new VLabel("Title")
                {
                    // The title grows to take whatever width the picker and the button leave free.
                    TextAlign = Align.Middle,
                    Flex =
                    {
                        Grow = 1,
                        Margin = 10.LeftRight(5)
                    }
                },

                new VPicker("LanguagePicker")
                {
                    Flex =
                    {
                        Width = 120,
                        Height = 25,
                        Margin = 10.Right()
                    }
               },

                new VButton
                {
                    Name = "DeleteRepeatBtn",
                    Text = "X",
                    FontSize = VirtualUI.S.FontSize_S,
                    FontStyle = FontStyle.Bold,
                    CornerRadius = VirtualUI.S.CornersAll,
                    Size = Size.Small,
                    Flex =
                    {
                        Margin = 5.TopBottom(0, 10),
                        Padding = 4.All(),
                        MinWidth = VirtualUI.S.IconSmall,
                        Height = VirtualUI.S.IconSmall
                    }
                }
            }
        };

        // Element shortcuts
        public VLabel Title => Find<VLabel>("Title");
        /// <summary>
        /// Shortcuts find the header controls by the names set in NewRoot.
        /// </summary>
        public VButton DeleteRepeatBtn => Find<VButton>("DeleteRepeatBtn");
        public VPicker LanguagePicker => Find<VPicker>("LanguagePicker");

        /// <summary>
        /// The constructor only adds the tree; nothing else is configured here.
        /// </summary>
        public FormWidgetHostHeaderVView()
        {
            // Create inner layout from NewRoot
            Add(NewRoot);
        }

    }

    // =========================================================================

    public class FormValidationVView : VScrollLayout
    {
        // Layout structure

        private VLayout NewRoot => new VLayout
        {
            Flex =
            {
                Direction = FlexDirection.Column,
                Width = 1,
            },
            BgColor = "#FFFFFF",
            Children =
            {
                new VListItem
                {
                    // A single list item at the top of the validation column, followed by the list
                    // of buttons.
                    Name = "Header"
                },

                new VLayout<VButtonListItem>
                {
                    Name = "InvalidList",
                    Flex =
                    {
                        Direction = FlexDirection.Column,
                        Margin = 10.LeftRight()
                    }
               },
            }
        };

        // Element shortcuts
        public VListItem Header => Find<VListItem>("Header");
        /// <summary>
        /// The Header and InvalidList shortcuts find their elements by the names set in NewRoot.
        /// </summary>
        public VLayout<VButtonListItem> InvalidList => Find<VLayout<VButtonListItem>>("InvalidList");


        /// <summary>
        /// Unlike the start and end views, this changes only Grow on the existing Flex instead of
        /// replacing Flex.
        /// </summary>
        public FormValidationVView()
        {
            // This name is what FormVPage.FormValidationView looks up.
            Name = "FormValidationView";

            // Grows to take the height available in the content host.
            Flex.Grow = 1;

            // Create inner layout from NewRoot
            Add(NewRoot);
        }
    }
}
