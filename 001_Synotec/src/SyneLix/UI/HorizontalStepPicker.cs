using System;
using Android.Content;
using Android.Views;
using Android.Widget;

namespace SyneLix.UI;

/// <summary>
/// A one-row picker: the selected value's text between a step-back and a step-on button. The
/// date and time pickers say what a step does and how the value reads.
/// </summary>
public abstract class HorizontalStepPicker : LinearLayout
{
    private readonly Button _back;
    private readonly Button _on;
    private readonly FendavexTextView _label;
    private DateTime _selected = DateTime.Today;
    private string _text;

    protected HorizontalStepPicker(Context context) : base(context)
    {
        Orientation = Orientation.Horizontal;
        SetGravity(GravityFlags.CenterVertical);
        _back = new Button(context) { Text = "<" };
        _label = new FendavexTextView(context) { Gravity = GravityFlags.Center };
        _on = new Button(context) { Text = ">" };
        _back.Click += (s, e) => { if (Enabled) Step(-1); };
        _on.Click += (s, e) => { if (Enabled) Step(1); };
        AddView(_back, new LinearLayout.LayoutParams(ViewGroup.LayoutParams.WrapContent, ViewGroup.LayoutParams.MatchParent));
        AddView(_label, new LinearLayout.LayoutParams(0, ViewGroup.LayoutParams.MatchParent) { Weight = 1 });
        AddView(_on, new LinearLayout.LayoutParams(ViewGroup.LayoutParams.WrapContent, ViewGroup.LayoutParams.MatchParent));
        ShowText();
    }

    public DateTime SelectedDateTime
    {
        get => _selected;
        set
        {
            _selected = value;
            ShowText();
        }
    }

    /// <summary>
    /// The text shown for the value; empty shows the value itself.
    /// </summary>
    public string Text
    {
        get => _text;
        set
        {
            _text = value;
            ShowText();
        }
    }

    public override bool Enabled
    {
        get => base.Enabled;
        set
        {
            base.Enabled = value;
            _back.Enabled = value;
            _on.Enabled = value;
        }
    }

    /// <summary>One step back (-1) or on (1) from SelectedDateTime.</summary>
    protected abstract void Step(int direction);

    /// <summary>How the value reads when no text is given.</summary>
    protected abstract string Format(DateTime value);

    protected void ShowText()
    {
        _label.Text = string.IsNullOrEmpty(_text) ? Format(_selected) : _text;
    }
}
