/*
 * Wraps a HorizontalDatePicker, a text-style date field, as a virtual control. ToNative creates
 * and attaches it, Attach routes its OnDateChanged callback into OnDateChange, and
 * SetNativeProperty pushes the selected date, text, bounds and enabled state back onto it.
 * OnDetachNative clears the callback so the native view stops calling into this control.
 * Placeholder is either a fixed string or computed on each read by PlaceholderFn.
 */
using System;
using SyneLix.UI;
using View = Android.Views.View;
using Synotec.Common.Utils;

namespace Synotec.Mobile.UI;

public class VDatePicker : VDatePickerBase
{
    public override View ToNative()
    {
        var native = new HorizontalDatePicker(GetContext());
        Attach(native, false);
        return native;
    }


    public override void Attach(View element, bool isReuse = false)
    {
        base.Attach(element, isReuse);

        if (element is HorizontalDatePicker nv)
        {
            // Assigning instead of adding means a repeated Attach replaces the handler rather than
            // stacking a second one.
            nv.OnDateChanged = HandleDateChanged;
        }
    }


    void HandleDateChanged(DateTime selectedDate)
    {
        OnDateChange(selectedDate);
    }


    public override bool SetNativeProperty([System.Runtime.CompilerServices.CallerMemberName] string propertyName = "")
    {
        // Enabled reaches the base as an empty name, which leaves it to the switch below.
        string pn = propertyName != nameof(Enabled) ? propertyName : string.Empty;
        if (base.SetNativeProperty(pn))
            return true;

        if (this.NativeView is not HorizontalDatePicker nv)
            return false;

        switch (propertyName)
        {

            // Text and Selected each write both values, so the picker's date and its shown text
            // are refreshed together whichever one changed.
            case nameof(Text):
            case nameof(Selected):

                nv.SelectedDateTime = Selected;
                nv.Text = Text;
                break;

            case nameof(Minimum):
                // Bounds are handed over as Unix epoch milliseconds.
                nv.MinDate = Minimum.ToUnixTimeMilliseconds();
                break;

            case nameof(Maximum):
                nv.MaxDate = Maximum.ToUnixTimeMilliseconds();
                break;


            case nameof(Enabled):
                nv.Enabled = Enabled;
                break;
        }

        return false;
    }

    public override void OnDetachNative()
    {
        if (NativeView is HorizontalDatePicker nv)
        {
            nv.OnDateChanged = null;
        }
        base.OnDetachNative();
    }

    /// <summary>
    /// Initializes a new instance of the VDatePicker class.
    /// </summary>
    public VDatePicker() : base()
    {
        // Defaults give a single-row height, side padding, corners from VirtualUI.S and centred
        // text; callers can change any of them after construction.
        Flex.Height = 44;
        Flex.Padding = FlexExtensions.LeftRight(10, 5);
        _CornerRadius = VirtualUI.S.CornersAll;
        TextAlign = Align.Middle;
    }

    /// <summary>
    /// Initializes a new instance of the VDatePicker class with a name.
    /// </summary>
    public VDatePicker(string name) : this()
    {
        Name = name;
    }

    private string? _Placeholder;
    public string? Placeholder
    {
        get
        {
            // PlaceholderFn, when set, wins over the stored value on every read, and the setter
            // stores into _Placeholder only through AssignAndSet.
            return PlaceholderFn == null ? _Placeholder : PlaceholderFn(this);
        }
        set
        {
            AssignAndSet(ref _Placeholder, value);
        }
    }
    public Func<VDatePicker, string?>? PlaceholderFn { get; set; }
}
