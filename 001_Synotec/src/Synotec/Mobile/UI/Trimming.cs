namespace Synotec.Mobile.UI
{
    /// <summary>
    /// Where text that does not fit is cut.
    /// </summary>
    public enum Trimming
    {
        End
    }
}
