/*
 * Puts a search bar above a map in a growing column. The bar spans the full width on white and
 * holds a growing text box, a "✕" clear button and a filter icon button. The map grows to fill the
 * remaining height. Each control is exposed by a property that finds it by the name given in
 * NewRoot.
 */
using Android.Content;
using Android.Locations;
using Synotec.Common.ServiceModel.Screens;
using Synotec.Common.Utils;
using Synotec.Mobile.Utils;
using Synotec.Mobile.UI;

namespace Synotec.Mobile.Pages
{
    public class MappingVPage : VPage
    {
        /// <summary>
        /// Adds the tree from NewRoot to the page once.
        /// </summary>
        public MappingVPage()
        {
            Add(NewRoot);
        }
        
        /// <summary>
        /// Creates a new tree each time it is read, which is why only the constructor reads it.
        /// </summary>
        VLayout NewRoot => new VLayout
        {
            Flex = { Grow = 1, Direction = FlexDirection.Column },
            Children =
            {
                new VLayout
                {
                    // Padding is derived from the control border and text box padding style
                    // values; the search box grows so the two buttons keep their own widths at the
                    // end of the row.
                    Name = "SearchContainer",
                    BgColor = "#FFFFFF",
                    Flex =
                    {
                        Width = 1,
                        AlignItems = FlexAlign.Center,
                        PreemptLayout = FlexPreempt.SelfRecurse,
                        Padding = VirtualUI.S.ControlBorder.AllButRight(VirtualUI.S.ControlBorder+VirtualUI.S.TextBoxPadding),
                    },
                    Children =
                    {
                        new VTextBox { Name = "SearchBox", Flex = { Grow = 1 } },
                        new VButton { Name = "ClearBtn", Text = "✕", FontColor = VirtualUI.S.Color_TextMediumDark },
                        new VButton { Name = "FilterBtn", Icon = SystemIcon.Filter.ToString() },
                    }
                },
                new VMapView        { Name = "Map", BgColor = "#FFFFFF", Flex = { Grow = 1 } },
            }
        };
        
        /// <summary>
        /// Search layout container
        /// </summary>
        public VLayout SearchContainer => Find<VLayout>("SearchContainer");
        /// <summary>
        /// Search layout text box
        /// </summary>
        public VTextBox SearchBox => Find<VTextBox>("SearchBox");
        /// <summary>
        /// Search layout clear button
        /// </summary>
        public VButton ClearBtn => Find<VButton>("ClearBtn");
        /// <summary>
        /// Search layout filter button
        /// </summary>
        public VButton FilterBtn => Find<VButton>("FilterBtn");
        /// <summary>
        /// The map layout
        /// </summary>
        public VMapView Map => Find<VMapView>("Map");
    }
}
