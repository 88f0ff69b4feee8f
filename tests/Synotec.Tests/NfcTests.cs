using Synotec.Common;
using Synotec.Mobile.Presenters.FormWidgets;

namespace Synotec.Tests;

/// <summary>
/// The NFC question of the example form "Asset survey": a tag held to the phone with the phone
/// program's "nfc MIMETYPE TEXT" reaches the form through the activity's foreground dispatch.
/// </summary>
[Collection("App")]
public sealed class NfcTests
{
    [Fact]
    public void TheRecordOfATagHeldToThePhoneIsTheAnswer()
    {
        RunningApp.SignedInAtStart();
        var form = RunningApp.OpenFormPage("Asset survey", "Asset NFC tag");
        RunningApp.Phone($"tap {RunningApp.Entry(e => (e.View as Android.Widget.TextView)?.Text == AppStrings.Current.ReadTag)}");
        RunningApp.Phone("nfc text/plain A-1042");
        Assert.Equal("A-1042", form.CurrentWidgets.OfType<NFCWidgetPR>().Single().GetAnswer()?.GetDisplayText());
    }
}
