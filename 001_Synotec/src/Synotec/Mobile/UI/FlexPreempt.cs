namespace Synotec.Mobile.UI
{
    /// <summary>
    /// Which items a container sizes ahead of their siblings in a layout pass, so that size
    /// functions of the other items already read this pass's frames of the preempted ones. Self
    /// marks the item, SelfRecurse the item and everything beneath it, ChildrenRecurse everything
    /// beneath it but not the item itself.
    /// </summary>
    public enum FlexPreempt
    {
        None,
        Self,
        SelfRecurse,
        ChildrenRecurse
    }
}
