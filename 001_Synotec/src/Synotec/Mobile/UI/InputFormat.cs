namespace Synotec.Mobile.UI
{
    /// <summary>
    /// Kind of input a text box accepts. Any is another name for None: no specific format.
    /// </summary>
    public enum InputFormat
    {
        None,
        Any = None,
        Integer,
        Decimal,
        PinNumber,
        EmailAddress,
        ListOfEmails,
        LocalPhone,
        InternationalPhone,
        WebAddress,
        Custom
    }
}
