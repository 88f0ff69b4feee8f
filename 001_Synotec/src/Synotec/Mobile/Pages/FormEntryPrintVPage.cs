/*
 * Holds one growing HTML printer control, which HtmlPrinter finds again by name.
 */
using Synotec.Mobile.UI;

namespace Synotec.Mobile.Pages;

public class FormEntryPrintVPage : VPage
{
    public FormEntryPrintVPage() => Add(new VHtmlPrinter
    {
        Name = nameof(HtmlPrinter),
        Flex = { Grow = 1 }
    });

    public VHtmlPrinter HtmlPrinter => Find<VHtmlPrinter>(nameof(HtmlPrinter))!;
}
