/*
 * Adds a QR image and a red Clear button to the base binary widget layout. In flow layout the
 * image comes first, with the button in a column below it. In horizontal or vertical layout the
 * button goes into the header and the image gets a fixed size.
 */
using Android.Graphics;
using Synotec.Mobile.UI;
using Synotec.Common;
using Synotec.Mobile.Utils;

// ReSharper disable SwitchStatementMissingSomeCases
namespace Synotec.Mobile.Pages.FormWidgets
{
	/// <summary>
	/// Shows a QR code image with a button to clear it
	/// </summary>
	public class QRVWidget : BinaryVWidget
	{
		/// <summary>
		/// The lookup is by name, so both layouts must keep the "QRImage" name for this property to
		/// find the image.
		/// </summary>
		public VImage QRImage => Find<VImage>("QRImage");

		public override void CreateLayout(WidgetDisplayType displayType)
		{
			base.CreateLayout(displayType);

			// Any other display type adds nothing beyond the base layout.
			switch(displayType)
			{
				case WidgetDisplayType.FlowLayout:
					Add(new VImage()
					{
						Name = "QRImage",
						Visible = true,
						Flex =
						{
							Margin = FlexExtensions.All(5),
							AlignSelf = FlexAlign.Center
						}
					});

					Add(new VLayout
					{
						Flex = {Direction = FlexDirection.Column, AlignItems = FlexAlign.Center, MaxWidth = MAX_FLOW_BUTTON_WIDTH},
						Children =
						{
							new VButton
							{
								Name = "ClearBtn",
								BgColor = VirtualUI.S.Color_RedBtnBg,
								Text = VirtualUI.T.Clear,
								Flex = { Margin = FlexExtensions.AllButTop(10, 5), AlignSelf = FlexAlign.Stretch }
							}
						}
					});
					break;

				case WidgetDisplayType.Horizontal:
				case WidgetDisplayType.Vertical:
					// The Clear button sits in the header's ActionLayout, pushed to the end. The
					// image below it has size 96 and is capped by MAX_FLOW_BUTTON_WIDTH.
					HeaderLayout.Add(new VLayout
					{
						Name = "ActionLayout",
						Flex = { Height = 1, Shrink = 0, Justify = FlexAlign.End, AlignItems = FlexAlign.Center },
						Children =
						{
							new VButton
							{
								Name = "ClearBtn",
								BgColor = VirtualUI.S.Color_RedBtnBg,
								Text = VirtualUI.T.Clear,
								CornerRadius = VirtualUI.S.CornersAll,
								Flex = { Margin = FlexExtensions.All(10) }
							}
						}
					});

					Add(new VImage()
					{
						Name = "QRImage",
						Visible = true,
						Size = 96,
						Flex =
						{
							Margin = FlexExtensions.All(5),
							MaxHeight = MAX_FLOW_BUTTON_WIDTH,
							MaxWidth = 0.8f,
							Width = MAX_FLOW_BUTTON_WIDTH,
							AlignSelf = FlexAlign.Center
						}
					});

					break;
			}
		}
	}
}
