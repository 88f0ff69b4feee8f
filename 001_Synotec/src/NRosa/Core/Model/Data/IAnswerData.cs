namespace NRosa.Core.Model.Data
{
    /// <summary>
    /// An answer held by an instance node. Value is the typed value (string, int or long,
    /// double, bool, DateTime, Selection, List&lt;Selection&gt;...), UnPack() the plain value formulas
    /// work with, GetDisplayText() the text shown to the user. XFormAnswerDataSerializer gives
    /// the text stored in the instance XML.
    /// </summary>
    public interface IAnswerData
    {
        object Value { get; set; }
        string GetDisplayText();
        object UnPack();
    }
}
