// Part of the stand-in for the Android platform API (no registry serves Mono.Android for .NET here).

namespace Android.Widget
{
    /// <summary>How many list items can be checked.</summary>
    public enum ChoiceMode
    {
        None = 0,
        Single = 1,
        Multiple = 2,
        MultipleModal = 3,
    }
}
