/*
 * Shows one map view that grows to fill a white column. Unlike the capture page, the map itself
 * sets no background colour. Map finds it by the name "Map".
 */
using Android.Content;
using Android.Locations;
using Synotec.Common.ServiceModel.Screens;
using Synotec.Common.Utils;
using Synotec.Mobile.UI;

namespace Synotec.Mobile.Pages
{
    public class MapDisplayVPage : VPage
    {
        /// <summary>
        /// The map layout
        /// </summary>
        public VMapView Map => Find<VMapView>("Map");
        
        /// <summary>
        /// Attaches the single tree from NewRoot.
        /// </summary>
        public MapDisplayVPage()
        {
            Add(NewRoot);
        }
        
        /// <summary>
        /// Each read creates a fresh tree, so it is read once, in the constructor.
        /// </summary>
        VLayout NewRoot => new VLayout
        {
            Flex = { Grow = 1, Direction = FlexDirection.Column},
            BgColor = "#FFFFFF",
            Children =
            {
                new VMapView
                {
                    // Name that the Map property looks up.
                    Name = "Map",
                    Flex = { Grow = 1 },
                },
            }
        };
    }
}
