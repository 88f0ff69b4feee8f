/*
 * Checks GetOpenKey on fresh keys: a set screen key wins over the value; for OpenDoc without a
 * screen the value is parsed as the key; a value that is not a key, or any value under OpenScreen,
 * gives Guid.Empty.
 */
using Synotec.Common.ServiceModel.Screens;

namespace Synotec.Tests;

public class ScreenDesignInteractionTests
{
    [Fact]
    public void OpenKeyComesFromTheScreenElseFromAnOpenDocValue()
    {
        var screen = Guid.NewGuid();
        var doc = Guid.NewGuid();

        Assert.Equal(screen, new ScreenDesignInteraction { InteractionType = InteractionType.OpenDoc, InteractScreen = screen.ToString(), InteractValue = doc.ToString() }.GetOpenKey());
        Assert.Equal(doc, new ScreenDesignInteraction { InteractionType = InteractionType.OpenDoc, InteractValue = doc.ToString() }.GetOpenKey());
        Assert.Equal(Guid.Empty, new ScreenDesignInteraction { InteractionType = InteractionType.OpenDoc, InteractValue = "not a key" }.GetOpenKey());
        Assert.Equal(Guid.Empty, new ScreenDesignInteraction { InteractionType = InteractionType.OpenScreen, InteractValue = doc.ToString() }.GetOpenKey());
    }
}
