/*
 * Shows a single map view on a white page, in a column that grows to fill the screen. The
 * constructor attaches it, and Map finds it by the name "Map".
 */
using Android.Content;
using Android.Locations;
using Synotec.Common.ServiceModel.Screens;
using Synotec.Common.Utils;
using Synotec.Mobile.UI;
using Intent = Android.Content.Intent;

namespace Synotec.Mobile.Pages
{
    public class MapCaptureVPage : VPage
    {
        /// <summary>
        /// The map layout
        /// </summary>
        public VMapView Map => Find<VMapView>("Map");
        
        /// <summary>
        /// Attaches the tree built by NewRoot.
        /// </summary>
        public MapCaptureVPage()
        {
            Add(NewRoot);
        }
        
        /// <summary>
        /// Builds a new tree on each read, so it is read only once, in the constructor.
        /// </summary>
        VLayout NewRoot => new VLayout
        {
            Flex = { Grow = 1, Direction = FlexDirection.Column},
            BgColor = "#FFFFFF",
            Children =
            {
                new VMapView
                {
                    // Must match the name Map looks up.
                    Name = "Map",
                    BgColor = "#FFFFFF",
                    Flex = { Grow = 1 },
                },
            }
        };
    }
}
