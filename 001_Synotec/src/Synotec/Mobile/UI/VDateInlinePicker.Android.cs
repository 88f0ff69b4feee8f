/*
 * Hosts an Android DatePicker, inflated from a layout resource, inside the virtual control tree
 * and keeps it in step with Selected, Minimum, Maximum and Enabled from VDatePickerBase. ToNative
 * inflates the picker and attaches it. Attach seeds the picker through Init with the current date
 * and one DateChangedListener, which is created once and reused. User changes are clamped to a
 * valid day and then pass through that listener into HandleDateChanged and OnDateChange. Property
 * writes go the other way through SetNativeProperty, and OnDetachNative drops the listener before
 * the base detach runs.
 */
using Android.Graphics;
using Android.OS;
using Android.Runtime;
using Android.Widget;
using Java.Lang;
using System;
using View = Android.Views.View;
using SyneLix.Utils;
using Synotec.Common.Utils;

namespace Synotec.Mobile.UI;

/// <summary>
/// Java-callable bridge that forwards DatePicker date changes to a managed callback; the month it
/// receives and passes on is zero-based, as in Android.
/// </summary>
public class DateChangedListener : Java.Lang.Object, DatePicker.IOnDateChangedListener
{
    private Action<DatePicker, int, int, int>? _callback;

    public DateChangedListener(Action<DatePicker, int, int, int>? callback)
    {
        _callback = callback;
    }

    public void OnDateChanged(DatePicker? datePicker, int year, int monthOfYear, int dayOfMonth)
    {
        // Any day between 1st of a month doesn't crash but end of a month can crash my app. (Actually crashing when dayOfMonth > number of days in that month).
        int endOfTheMonthDayNo = DateTime.DaysInMonth(year, monthOfYear + 1);
        // Example: a non-leap February arrives as monthOfYear 1, and day 30 exceeds DaysInMonth
        // 28. The picker is moved to day 28 and the callback is skipped for this event.
        if (dayOfMonth > endOfTheMonthDayNo)
        {
            datePicker!.UpdateDate(year, monthOfYear, endOfTheMonthDayNo);
            return;
        }

        _callback!(datePicker!, year, monthOfYear, dayOfMonth);
    }
}

public class VDateInlinePicker : VDatePickerBase
{
    private DateChangedListener? _dateChangedListener;

    private float GetHeightNative()
    {
        return float.NaN;
    }


    public override View ToNative()
    {
        var native = GetContext().LayoutInflater.Inflate(Resource.Layout.FormDatePickerInline, null) as DatePicker;
        Attach(native!, false);
        return native!;
    }

    public override void Attach(View element, bool isReuse = false)
    {
        base.Attach(element, isReuse);

        // Init takes Selected.Month - 1 because the native picker counts months from zero. The ??=
        // keeps a single listener across repeated attaches, and Let hands it to Init together with
        // the initial date.
        if (element is DatePicker nv)
        {
            // Blocking descendant focus stops the picker's inner fields from taking focus.
            nv.DescendantFocusability = Android.Views.DescendantFocusability.BlockDescendants;

            (_dateChangedListener ??= new DateChangedListener(HandleDateChanged)).Let(l =>
                nv.Init(Selected.Year, Selected.Month - 1, Selected.Day, l));
        }
    }

    private void HandleDateChanged(DatePicker datePicker, int year, int monthOfYear, int dayOfMonth)
    {
        GetContext()?.CurrentFocus?.ClearFocus();
        // The date is read back from the picker's DateTime, not built from the int arguments.
        // Clearing focus first releases whatever view still holds focus in the activity.
        OnDateChange(datePicker.DateTime.Date);
    }

    public override bool SetNativeProperty([System.Runtime.CompilerServices.CallerMemberName] string propertyName = "")
    {
        // Enabled reaches the base as an empty name, so the base does not handle it and the switch
        // below sets it on the native picker.
        string pn = propertyName != nameof(Enabled) ? propertyName : string.Empty;
        if (base.SetNativeProperty(pn))
            return true;

        if (NativeView is not DatePicker nv)
            return false;

        switch (propertyName)
        {
            case nameof(Selected):

                nv.DateTime = Selected;
                break;

            case nameof(Minimum):
                // Bounds are handed to the picker as Unix epoch milliseconds.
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
        if (NativeView is DatePicker nv)
        {
            // Clean-up runs while NativeView still refers to the picker. The listener is disposed
            // and nulled so a later Attach builds a new one, and on Android O and later the picker
            // is also unhooked from it.
            _dateChangedListener?.Dispose();
            _dateChangedListener = null;
            if (Build.VERSION.SdkInt >= BuildVersionCodes.O)
                nv.SetOnDateChangedListener(null);
        }
        base.OnDetachNative();
    }

    /// <summary>
    /// Initializes a new instance of the VDateInlinePicker class.
    /// </summary>
    public VDateInlinePicker() : base()
    {
        // The control gets a fixed default height, and SelfSize is routed to the hook below.
        Flex.Height = 200;

        SelfSize = SelfSizeDateInlinePicker;
    }

    /// <summary>  
    /// Initializes a new instance of the VDateInlinePicker class.
    /// </summary>
    /// <param name="name"></param>
    public VDateInlinePicker(string name) : this()
    {
        Name = name;
    }

    protected void SelfSizeDateInlinePicker(ref float w, ref float h)
    {
        // h is replaced only when GetHeightNative returns a number; otherwise the height passed in
        // stays as it is.
        var nh = GetHeightNative();
        if (!float.IsNaN(nh))
            h = nh;
    }
}
