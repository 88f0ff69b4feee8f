/*
 * Shows one growing web view. Its Name is the literal "WebView", which must match the accessor's
 * nameof.
 */
using Synotec.Mobile.UI;

namespace Synotec.Mobile.Pages;

public class WebDisplayVPage : VPage
{
    public WebDisplayVPage() => Add(NewRoot);

    private VWebView NewRoot => new()
    {
        Name = "WebView",
        Flex =
        {
            Grow = 1,
        }
    };

    public VWebView WebView => Find<VWebView>(nameof(WebView))!;
}
