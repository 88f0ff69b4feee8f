namespace Synotec.Mobile.UI
{
    /// <summary>
    /// A container that scrolls along its main axis: its content may be longer than the container
    /// there, so the engine never shrinks the content along that axis and does not size the
    /// container from its content along it.
    /// </summary>
    public interface IFlexScrollContainer : IFlexContainer
    {
    }
}
