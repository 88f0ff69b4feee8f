namespace Synotec.Mobile.UI
{
    /// <summary>
    /// Button chosen in a dialog: Option1 is the positive button, Option2 the negative and Option3 the
    /// neutral one.
    /// </summary>
    public enum DialogOption
    {
        Option1,
        Option2,
        Option3
    }
}
