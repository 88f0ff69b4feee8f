/*
 * Shows a barcode scanner that fills the whole page. The Scanner accessor finds it by name, so its
 * Name and the property name must stay equal.
 */
using Synotec.Mobile.UI;

namespace Synotec.Mobile.Pages;

public class BarcodeCaptureVPage : VPage
{
    public BarcodeCaptureVPage() => Add(NewRoot);
    
    private VLayout NewRoot => new()
    {
        Flex =
        {
            Width = 1,
            Height = 1,
            Justify = FlexAlign.Center,
            AlignItems = FlexAlign.Center
        },
        Children =
        {
            new VBarcodeScanner { Name= nameof(Scanner), Flex = { Width = 1, Height = 1} }
        }
    };
    public VBarcodeScanner Scanner => Find<VBarcodeScanner>(nameof(Scanner))!; 
}
