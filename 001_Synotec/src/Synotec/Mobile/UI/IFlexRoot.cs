namespace Synotec.Mobile.UI
{
    /// <summary>
    /// The container at the top of a laid-out tree. MutationId counts changes to the tree's child
    /// lists, so queued work can tell that the tree changed under it.
    /// </summary>
    public interface IFlexRoot : IFlexContainer
    {
        int MutationId { get; set; }
    }
}
