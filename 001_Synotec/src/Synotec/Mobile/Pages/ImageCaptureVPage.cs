/*
 * Lays out a camera page on a black, centred root with two full-size overlays: one shows the live
 * camera view with cancel and capture buttons, the other shows the taken image with retake and
 * done buttons. Both are built in the constructor; nothing here chooses which one is visible.
 * Button labels turn through TextRotationFn lambdas that read Orientation each time they run, so
 * they follow the current value rather than the one at construction. The properties find children
 * by the names given in NewRoot.
 */
using Synotec.Common.ServiceModel.Screens;
using Synotec.Common.Utils;
using Synotec.Mobile.UI;
using Android.Content;
using Synotec.Mobile.Utils;

namespace Synotec.Mobile.Pages
{
    /// <summary>
    /// Text rotation per orientation: Portrait or Rotation180 gives 0, Rotation270 gives 90, and
    /// any other value gives 270.
    /// </summary>
    public class ImageCaptureVPage : VPage
    {
        /// <summary>
        /// Builds the control tree once and adds it to the page.
        /// </summary>
        public ImageCaptureVPage()
        {
            Add(NewRoot);
        }
        
        /// <summary>
        /// Expression-bodied, so each read builds a new, separate tree; only the constructor's read
        /// is attached to the page.
        /// </summary>
        VLayout NewRoot => new VLayout
        {
            Flex =
            {
                Direction = FlexDirection.Column,
                AlignItems = FlexAlign.Center,
                Grow = 1,
                Justify = FlexAlign.Center,
                PreemptLayout = FlexPreempt.ChildrenRecurse,
            },
            BgColor = "#000000",
            Children =
            {
                new VLayout
                {
                    // The column holds a growing spacer capped at 0.2, the camera view and a
                    // bottom bar of height 0.2. The view's height is ScreenWidth/3*4: a 1080 width
                    // gives 1440, a 3:4 frame. In the bar, SpaceBetween puts cancel at the left,
                    // the 80 by 80 capture button with radius 40 (a circle) in the middle, and an
                    // empty growing layout at the right that balances the cancel side.
                    Name = "ImageOverlayCaptureContainer",
                    Flex =
                    {
                        Width = 1, 
                        Height = 1, 
                        Direction = FlexDirection.Column,
                        AlignContent = FlexAlign.End,
                    },
                    Children =
                    {
                        new VLayout { Flex = { Width = 1, MaxHeight = 0.2f, Grow = 1 } },
                        new VImageCapture   { Name = "ImageCapture", Flex = { WidthFn = () => 1, HeightFn = () => AppConfig.DeviceInfo.ScreenWidth/3*4, Direction = FlexDirection.Column } },
                        new VLayout
                        {
                            Flex =
                            {
                                WidthFn = () => 1,
                                HeightFn = () => 0.2f,
                                Justify = FlexAlign.SpaceBetween,
                                AlignItems = FlexAlign.Center
                            },
                            Children =
                            {
                                new VLayout{ Flex = { Grow = 1, AlignItems = FlexAlign.Center  }, Children = { new VButton { Name = "CancelBtn", Text = VirtualUI.T.Cancel, TextRotationFn = c => Orientation == DeviceOrientation.Portrait || Orientation== DeviceOrientation.Rotation180 ? 0 : Orientation== DeviceOrientation.Rotation270 ? 90 : 270, BgColor="#000000", CornerRadius = CornerRadius.All(22), Flex = { Margin = 10.Left() } } } },
                                new VButton { Flex = { Width = 80, Height = 80 }, CornerRadius = CornerRadius.All(40), Name = "CaptureBtn", BgColor = "#FFFFFF"},
                                new VLayout{ Flex = { Grow = 1, Margin = 10.Right() } },
                            }
                        }
                    }
                },
                new VLayout
                {
                    Name = "ImageOverlayDisplayContainer",
                    Flex =
                    {
                        Width = 1, 
                        Height = 1, 
                        Direction = FlexDirection.Column,
                        AlignContent = FlexAlign.End,
                    },
                    Children =
                    {
                        new VLayout { Flex = { WidthFn = () => 1, MaxHeight = 0.2f, Grow = 1 } },
                        new VImage   { Name = "ImageDisplay", Flex = { WidthFn = () => 1, HeightFn = () => AppConfig.DeviceInfo.ScreenWidth/3*4, Direction = FlexDirection.Column } },
                        new VLayout
                        {
                            Flex =
                            {
                                WidthFn = () => 1,
                                HeightFn = () => 0.2f,
                                Justify = FlexAlign.SpaceBetween,
                                AlignItems = FlexAlign.Center
                            },
                            Children =
                            {
                                new VButton { Name = "RetakeBtn", Text = VirtualUI.T.Retake, TextRotationFn = c => Orientation == DeviceOrientation.Portrait || Orientation== DeviceOrientation.Rotation180 ? 0 : Orientation== DeviceOrientation.Rotation270 ? 90 : 270, BgColor="#000000", Flex = { Margin = 10.Left() } },
                                new VButton { Name = "DoneBtn", Text = VirtualUI.T.Done, TextRotationFn = c => Orientation == DeviceOrientation.Portrait || Orientation== DeviceOrientation.Rotation180 ? 0 : Orientation== DeviceOrientation.Rotation270 ? 90 : 270, BgColor="#000000", Flex = { Margin = 10.Right() } },
                            }
                        }
                    }
                },
            }
        };
        
        /// <summary>
        /// Image overlay with capture and cancel buttons
        /// </summary>
        public VLayout ImageOverlayCaptureContainer => Find<VLayout>("ImageOverlayCaptureContainer");
        
        /// <summary>
        /// Image overlay with retake and done buttons
        /// </summary>
        public VLayout ImageOverlayDisplayContainer => Find<VLayout>("ImageOverlayDisplayContainer");
        
        /// <summary>
        /// Capture the image
        /// </summary>
        public VImageCapture ImageCapture => Find<VImageCapture>("ImageCapture");
        
        /// <summary>
        /// Display the captured image
        /// </summary>
        public VImage ImageDisplay => Find<VImage>("ImageDisplay");
        
        /// <summary>
        /// Capture a picture
        /// </summary>
        public VButton CaptureBtn => Find<VButton>("CaptureBtn");
        
        /// <summary>
        /// Cancel the capture action
        /// </summary>
        public VButton CancelBtn => Find<VButton>("CancelBtn");

        /// <summary>
        /// User is finished with captured image
        /// </summary>
        public VButton DoneBtn => Find<VButton>("DoneBtn");

        /// <summary>
        /// User wishes to retake the image
        /// </summary>
        public VButton RetakeBtn => Find<VButton>("RetakeBtn");

        /// <summary>
        /// The orientation of the device
        /// </summary>
        public DeviceOrientation Orientation { get; set; }
    }
}
