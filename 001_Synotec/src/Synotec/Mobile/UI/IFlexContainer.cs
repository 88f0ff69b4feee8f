namespace Synotec.Mobile.UI
{
    /// <summary>
    /// A flex item that lays out children.
    /// </summary>
    public interface IFlexContainer : IFlexItem
    {
        VVisualElementCollection Children { get; }

        IFlexRoot Root { get; }

        bool IsDescendedFrom(IFlexContainer container);
    }
}
