/*
 * Section widget. It adds a centered image below the base question header, capped at 800 high and
 * 95% of the width.
 */
using static Synotec.Mobile.UI.FlexExtensions;

namespace Synotec.Mobile.Pages.FormWidgets
{
    /*
     *   HeaderLayout
     *      QuestionLayout
     *          TitleText
     *          HelpText
     *   Image
     */
    public class SectionVWidget : FormVWidget
    {
        public UI.VImage Image => Find<UI.VImage>();

        public override void CreateLayout(WidgetDisplayType displayType)
        {
            base.CreateLayout(displayType);

            Add(new UI.VImage()
            {
                Name = nameof(Image),
                ScaleUpImage = false,
                Flex =
                {
                    Margin = 5.All(),
                    MaxHeight = 800,
                    MaxWidth = 0.95f,
                    AlignSelf = UI.FlexAlign.Center
                },
            });
        }
    }
}
