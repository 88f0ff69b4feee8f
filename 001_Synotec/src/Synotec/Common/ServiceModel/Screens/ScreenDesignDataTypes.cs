/*
 * Layout and style options for screen designs: alignment, events, field layout, sizes, fonts,
 * style targets and publication status. TopRight is listed first, so it is the default alignment.
 */
using System.ComponentModel.DataAnnotations;

namespace Synotec.Common.ServiceModel.Screens
{
    public enum ScreenDesignAlignment
    {
        TopRight,
        TopLeft,
        TopCenter,
        MiddleRight,
        MiddleLeft,
        MiddleCenter,
        BottomRight,
        BottomLeft,
        BottomCenter,
    }

    public enum ScreenDesignEvent
    {
        OnLoad,
        OnCondition,
    }
    public enum ScreenDesignFieldLayout
    {
        Vert,
        Horiz,
        HorizTabOnly
    }
    /// <summary>
    /// Medium is listed first in both size enums, so an unset size is Medium, not Small.
    /// </summary>
    [Translatable]
    public enum ScreenDesignFieldSize
    {
        Medium,
        Small,
        Large
    }
    [Translatable]
    public enum ScreenDesignFontDecor
    {
        Normal,
        Italic,
        Bold
    }
    [Translatable]
    public enum ScreenDesignFontSize
    {
        Medium,
        Small,
        Large
    }
    [Translatable]
    public enum ScreenDesignStyleTarget
    {
        Background,
        Foreground
    }
    /// <summary>
    /// TestLocked and DraftLocked borrow the labels Test and Draft. Users see the same wording for
    /// locked and unlocked states, while the values stay distinct.
    /// </summary>
    [Translatable]
    public enum ScreenStatus
    {
        Draft,
        Published,
        Archived,
        Test,
        [Display(Name = "Test")]
        TestLocked,
        [Display(Name = "Draft")]
        DraftLocked
    }
}
