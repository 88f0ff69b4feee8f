/*
 * Builds an action widget: a row of buttons and a result label, added on top of the question
 * header that FormVWidget.CreateLayout builds. Where they go depends on the display type.
 * FlowLayout puts both in the widget body as a centered column capped at MAX_FLOW_BUTTON_WIDTH.
 * Horizontal puts the buttons inside HeaderLayout next to the question text and the label in the
 * body. Vertical puts both in the body. Buttons and Result read these children back, and each
 * child's Name is set from the matching property name.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using Synotec.Common.Utils;
using Synotec.Mobile.UI;

namespace Synotec.Mobile.Pages.FormWidgets
{ 
    /* Horizontal
     *   HeaderLayout
     *      Buttons
     *   Result
     *
     * Vertical
     *   Buttons
     *   Result
     *      
     * FlowLayout --> Output displayed beneath the buttons
     *   Buttons
     *   Result
     */

    public class ActionVWidget : FormVWidget
    {
        public UI.VLayout<UI.VButton> Buttons => Find<UI.VLayout<UI.VButton>>();
        public UI.VLabel Result => Find<UI.VLabel>();

        public override void CreateLayout(WidgetDisplayType displayType)
        {
            // The base call must come first because it creates HeaderLayout, which the Horizontal
            // branch adds to. A display type that none of the three branches matches gets no
            // buttons and no result label.
            base.CreateLayout(displayType);

            if (displayType == WidgetDisplayType.FlowLayout)
            {
                Add(new UI.VLayout<UI.VButton>()
                {
                    Name = nameof(Buttons),

                    Flex =
                    {
                        Direction = UI.FlexDirection.Column,
                        AlignItems = UI.FlexAlign.Center,
                        MaxWidth = MAX_FLOW_BUTTON_WIDTH
                    }
                });

                // Margin 10 on every side except the top keeps the label tight under the buttons.
                // MinHeight 44 keeps a fixed minimum band for the label even when its text is
                // short.
                Add(new UI.VLabel()
                {
                    Name = nameof(Result),
                    FontSize = UI.VirtualUI.S.FontSize_S,
                    TextAlign = UI.Align.Middle,

                    Flex =
                    {
                        Margin = 10.AllButTop(),
                        AlignSelf = UI.FlexAlign.Stretch,

                        MinHeight = 44
                    }
                });
            }
            else if (displayType == WidgetDisplayType.Horizontal)
            {
                // HeaderLayout uses SpaceBetween, so this button row sits on the far side of
                // QuestionLayout. End alignment and 10 right padding pin the buttons against the
                // right edge.
                HeaderLayout.Add(new UI.VLayout<UI.VButton>()
                {
                    Name = nameof(Buttons),
                    Flex =
                    {                   
                        Padding = 10.Right(),
                        Justify = UI.FlexAlign.End,
                        AlignItems = UI.FlexAlign.End
                    }
                });
                
                Add(new UI.VLabel()
                {
                    Name = nameof(Result),
                    FontSize = UI.VirtualUI.S.FontSize_S,
                    TextAlign = UI.Align.Middle,

                    Flex =
                    {
                        MinHeight = 44
                    }
                });
            }
            else if (displayType == WidgetDisplayType.Vertical)
            {
                // Width 1 makes the row span the full widget width. SpaceAround spreads the
                // buttons evenly along it instead of packing them at one end.
                Add(new UI.VLayout<UI.VButton>()
                {
                    Name = nameof(Buttons),
                    Flex =
                    {
                        Padding = 10.Right(),
                        Width = 1,
                        Justify = UI.FlexAlign.SpaceAround,
                        AlignItems = UI.FlexAlign.End
                    }
                });

                Add(new UI.VLabel()
                {
                    Name = nameof(Result),
                    FontSize = UI.VirtualUI.S.FontSize_S,
                    TextAlign = UI.Align.Middle,

                    Flex =
                    {
                        MinHeight = 44
                    }
                });
            }
        }
    }
}
