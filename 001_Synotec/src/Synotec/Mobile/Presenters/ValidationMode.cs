namespace Synotec.Mobile.Presenters
{
    /// <summary>
    /// When a form page validates its answers: as each is entered, or only at the end of the form.
    /// </summary>
    public enum ValidationMode
    {
        Inline,
        EndOfForm
    }
}
