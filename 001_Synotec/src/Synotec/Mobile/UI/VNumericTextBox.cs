namespace Synotec.Mobile.UI;

public partial class VNumericTextBox : VTextBox
{
    private int _MaxDecimalFragments;
    /// <summary>
    /// Gets or sets maximum decimal places user can input. The default is 0. If you don't want user to input any decimal value, you may want to set a mask to input "0.00" where floating point remains visual.
    /// </summary>
    public int MaxDecimalFragments
    {
        get
        {
            return _MaxDecimalFragments;
        }
        set
        {
            AssignAndSet(ref _MaxDecimalFragments, value);
        }
    }

    /// <summary>
    /// Initializes a new instance of the VNumericTextBox class.
    /// </summary>
    public VNumericTextBox() : base()
    {
        // The input format is worked out each time it is read, so a later change to
        // MaxDecimalFragments switches between integer and decimal input.
        InputFormatFn = _ =>  (MaxDecimalFragments == 0) ? InputFormat.Integer : InputFormat.Decimal;
    }

    /// <summary>
    /// Initializes a new instance of the VNumericTextBox class.
    /// </summary>
    /// <param name="name"></param>
    public VNumericTextBox(string name) : this()
    {
        Name = name;
    }
}
