using System;
using Android.Content;
using Android.Views;
using Android.Widget;
using SyneLix.Utils;

namespace SyneLix.UI;

/// <summary>
/// A one-row date picker: the date between a previous-day and a next-day button, kept between
/// MinDate and MaxDate (Unix milliseconds). Each step reports the new date through OnDateChanged.
/// </summary>
public class HorizontalDatePicker : LinearLayout
{
    private readonly Button _previous;
    private readonly Button _next;
    private readonly FendavexTextView _label;
    private DateTime _selected = DateTime.Today;
    private string _text;

    public Action<DateTime> OnDateChanged { get; set; }

    public long MinDate { get; set; } = long.MinValue;

    public long MaxDate { get; set; } = long.MaxValue;

    public HorizontalDatePicker(Context context) : base(context)
    {
        Orientation = Orientation.Horizontal;
        SetGravity(GravityFlags.CenterVertical);
        _previous = new Button(context) { Text = "<" };
        _label = new FendavexTextView(context) { Gravity = GravityFlags.Center };
        _next = new Button(context) { Text = ">" };
        _previous.Click += (s, e) => Step(-1);
        _next.Click += (s, e) => Step(1);
        AddView(_previous, new LinearLayout.LayoutParams(ViewGroup.LayoutParams.WrapContent, ViewGroup.LayoutParams.MatchParent));
        AddView(_label, new LinearLayout.LayoutParams(0, ViewGroup.LayoutParams.MatchParent) { Weight = 1 });
        AddView(_next, new LinearLayout.LayoutParams(ViewGroup.LayoutParams.WrapContent, ViewGroup.LayoutParams.MatchParent));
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
    /// The text shown for the date; empty shows the date itself.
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
            _previous.Enabled = value;
            _next.Enabled = value;
        }
    }

    private void Step(int days)
    {
        if (!Enabled)
            return;
        var date = _selected.AddDays(days);
        if (date.Date < FromUnixMilliseconds(MinDate).Date || date.Date > FromUnixMilliseconds(MaxDate).Date)
            return;
        SelectedDateTime = date;
        OnDateChanged?.Invoke(date);
    }

    private void ShowText()
    {
        _label.Text = string.IsNullOrEmpty(_text) ? _selected.ToString("d MMM yyyy") : _text;
    }

    private static DateTime FromUnixMilliseconds(long milliseconds)
    {
        if (milliseconds <= DateTimeOffset.MinValue.ToUnixTimeMilliseconds())
            return DateTime.MinValue;
        if (milliseconds >= DateTimeOffset.MaxValue.ToUnixTimeMilliseconds())
            return DateTime.MaxValue;
        return DateTimeOffset.FromUnixTimeMilliseconds(milliseconds).UtcDateTime;
    }
}
