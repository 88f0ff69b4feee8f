namespace Synotec.Mobile.UI
{
    /// <summary>
    /// An element the flex engine can place: its settings, its parent container, how it measures
    /// itself and whether it takes part in layout at all (Gone items do not).
    /// </summary>
    public interface IFlexItem
    {
        IFlexContainer Parent { get; }

        FlexSettings Flex { get; }

        FlexEngine.SelfSizeDelegate SelfSize { get; }

        Visibility Visibility { get; }

        void QueueLayout(string propName = null, bool viewportOnly = false);
    }
}
