/*
 * Lays out a white page that shows one zoomable image, centred inside an inner box. The image
 * control is found later by its name through the Image property.
 */
using Synotec.Common.Utils;
using Synotec.Mobile.UI;

namespace Synotec.Mobile.Pages
{
    public class ImageDisplayVPage : VPage
    {
        public ImageDisplayVPage()
        {
            Add(NewRoot);
        }

        VLayout NewRoot => new()
        {
            BgColor = "#FFFFFF",
            Flex =
            {
                Width = 1f,
                Height = 1f,
                Justify = FlexAlign.Center,
                AlignItems = FlexAlign.Center,
                Margin = 5.All(),
                Padding = 10.Right(),
            },
            ClipToBounds = true,
            Children =
            {
                new VLayout()
                {
                    // The inner box is centred in the outer one and sized at 0.95, while the outer
                    // one uses 1.
                    Flex =
                    {
                        Width = 0.95f,
                        Height = 0.95f,
                        Justify = FlexAlign.Center,
                        AlignItems = FlexAlign.Center,
                    },
                    ClipToBounds = true,
                    Children =
                    {
                        new VImage()
                        {
                            // The outer layout, the inner layout and the image all clip to their
                            // bounds, so a zoomed image stays inside the frame.
                            ClipToBounds = true,
                            Name = nameof(Image),
                            AllowZoom = true,
                            Flex = { AlignSelf = FlexAlign.Center }
                        },
                    }
                },
            }
        };

        /// <summary>
        /// Looks up the image by the name set in the tree above; nameof keeps the two in step.
        /// </summary>
        public VImage Image => this.Find<VImage>(nameof(Image));
    }
}
