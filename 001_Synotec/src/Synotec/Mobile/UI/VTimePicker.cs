/*
 * Wraps a HorizontalTimePicker, a text-style time field, in the same way VDatePicker wraps its
 * date field. ToNative creates and attaches it, its OnTimeChanged callback is routed into
 * OnTimeChange, and SetNativeProperty copies the selected time, text, 24-hour mode and minute
 * interval onto it. Unlike the inline picker, this class leaves Enabled to the base. Placeholder
 * is either a fixed string or computed on each read by PlaceholderFn.
 */
using System;
using SyneLix.UI;
using Java.Lang;
using Android.Runtime;
using View = Android.Views.View;

namespace Synotec.Mobile.UI;

public class VTimePicker : VTimePickerBase
{
    public override View ToNative()
    {
        var native = new HorizontalTimePicker(GetContext());
        Attach(native, false);
        return native;
    }


    public override void Attach(View element, bool isReuse = false)
    {
        base.Attach(element, isReuse);

        if (element is HorizontalTimePicker nv)
        {
            // Assigning instead of adding means a repeated Attach replaces the handler rather than
            // stacking a second one.
            nv.OnTimeChanged = HandleTimeChanged;
        }
    }

    void HandleTimeChanged(DateTime selectedDate)
    {
        OnTimeChange(selectedDate);
    }


    public override void OnDetachNative()
    {
        if (NativeView is HorizontalTimePicker nv)
        {
            // Clearing the callback on detach stops the native view from calling back into this
            // control.
            nv.OnTimeChanged = null;
        }
        base.OnDetachNative();
    }
    public override bool SetNativeProperty([System.Runtime.CompilerServices.CallerMemberName] string propertyName = "")
    {
        if (base.SetNativeProperty(propertyName))
            return true;

        // Nothing is applied unless the native view is a HorizontalTimePicker; in that case the
        // method returns false.
        if (this.NativeView is HorizontalTimePicker nv)
        {

            switch (propertyName)
            {

                // Text and Selected each write both values, so the time and its shown text are
                // refreshed together.
                case nameof(Text):
                case nameof(Selected):

                    nv.SelectedDateTime = Selected;
                    nv.Text = Text;
                    break;

                case nameof(Display24Hour):
                    // Display24Hour and MinuteInterval go straight into the picker's fields and
                    // are reported as handled.
                    nv.display24Hour = Display24Hour;
                    return true;

                case nameof(MinuteInterval):
                    nv.minuteIntervals = MinuteInterval;
                    return true;
            }
        }

        return false;
    }


    /// <summary>
    /// Initializes a new instance of the VTimePicker class.
    /// </summary>
    public VTimePicker() : base()
    {
        // Defaults give a single-row height, side padding, corners from VirtualUI.S and centred
        // text.
        Flex.Height = 44;
        Flex.Padding = FlexExtensions.LeftRight(10, 5);
        _CornerRadius = VirtualUI.S.CornersAll;
        TextAlign = Align.Middle;
    }

    /// <summary>
    /// Initializes a new instance of the VTimePicker class with a name.
    /// </summary>
    public VTimePicker(string name) : this()
    {
        Name = name;
    }

    private string? _Placeholder;
    public string? Placeholder
    {
        get
        {
            // PlaceholderFn, when set, wins over the stored value on every read.
            return PlaceholderFn == null ? _Placeholder : PlaceholderFn(this);
        }
        set
        {
            AssignAndSet(ref _Placeholder, value);
        }
    }
    public Func<VTimePicker, string?>? PlaceholderFn { get; set; }
}
