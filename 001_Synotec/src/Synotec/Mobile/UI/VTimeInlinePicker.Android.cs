/*
 * Hosts an Android TimePicker, inflated from a layout resource, and binds it to VTimePickerBase.
 * Attach blocks focus, subscribes to TimeChanged and applies MinuteInterval through DroidUtils.
 * User changes flow through HandleTimeChanged into OnTimeChange, while SetNativeProperty writes
 * Selected, Display24Hour and Enabled onto the picker. In both directions the picker's minute
 * value is treated as a count of MinuteInterval steps. OnDetachNative unsubscribes.
 */
using Android.Graphics;
using Android.Nfc;
using Android.OS;
using Android.Runtime;
using Android.Text.Style;
using Android.Widget;
using Android.Widget.Adapters;
using Java.Lang;
using Math = System.Math;
using View = Android.Views.View;

namespace Synotec.Mobile.UI;

public class VTimeInlinePicker : VTimePickerBase
{
    /// <summary>
    /// True only while SetNativeProperty writes the hour and minute, so any TimeChanged raised by
    /// those writes is not reported back as a user change.
    /// </summary>
    private bool _ignoreTimeChangedEvent = false;
    private float GetHeightNative()
    {
        return float.NaN;
    }


    public override View ToNative()
    {
        var native = GetContext().LayoutInflater.Inflate(Resource.Layout.FormTimePickerInline, null) as TimePicker;
        Attach(native!, false);
        return native!;
    }

    public override void Attach(View element, bool isReuse = false)
    {
        base.Attach(element, isReuse);

        if (element is TimePicker nv)
        {
            nv.DescendantFocusability = Android.Views.DescendantFocusability.BlockDescendants; // prevents manual keyboard input
            // The matching unsubscribe happens in OnDetachNative.
            nv.TimeChanged += HandleTimeChanged;

            // Set minute interval
            SyneLix.Utils.DroidUtils.SetMinuteIntervals(nv, MinuteInterval);
        }
    }

    private void HandleTimeChanged(object? sender, TimePicker.TimeChangedEventArgs e)
    {
        if (_ignoreTimeChangedEvent)
            return;

        GetContext()?.CurrentFocus?.ClearFocus();
        // Changes are reported only while the control is enabled. Below API M, the older
        // CurrentHour and CurrentMinute properties are read.
        if (Enabled)
        {
            if (sender is TimePicker nv)
            {
                int hour = 0;
                int minute = 0;
                if (Build.VERSION.SdkInt >= BuildVersionCodes.M)
                {
                    hour = nv.Hour;
                    minute = nv.Minute;
                }
                else
                {
                    hour = nv.CurrentHour.IntValue();
                    minute = nv.CurrentMinute.IntValue();
                }
                // The result keeps the date part of Selected and rebuilds the time. Example: with
                // MinuteInterval 15, hour 9 and minute step 3 give 09:45.
                OnTimeChange(Selected.Date.AddHours(hour).AddMinutes(minute * MinuteInterval));

            }
        }
    }

    public override bool SetNativeProperty([System.Runtime.CompilerServices.CallerMemberName] string propertyName = "")
    {
        // Enabled reaches the base as an empty name, which leaves it to the switch below.
        string pn = propertyName != nameof(Enabled) ? propertyName : string.Empty;
        if (base.SetNativeProperty(pn))
            return true;


        if (NativeView is not TimePicker nv)
            return false;



        switch (propertyName)
        {
            case nameof(Selected):

                // Integer division picks the step. Example: 10:50 with interval 15 sets minute
                // step 3, which reads back as 10:45.
                _ignoreTimeChangedEvent = true;
                if (Build.VERSION.SdkInt >= BuildVersionCodes.M)
                {
                    nv.Hour = Selected.Hour;
                    nv.Minute = Selected.Minute / MinuteInterval;
                }
                else
                {
                    nv.CurrentHour = new Integer(Selected.Hour);
                    nv.CurrentMinute = new Integer(Selected.Minute / MinuteInterval);
                }
                _ignoreTimeChangedEvent = false;
                break;


            case nameof(Display24Hour):
                // Display24Hour is reported as handled; Selected and Enabled break out and still
                // return false.
                nv.SetIs24HourView(Display24Hour ? Java.Lang.Boolean.True : Java.Lang.Boolean.False);
                return true;

            case nameof(Enabled):
                nv.Enabled = Enabled;
                break;
        }

        return false;
    }


    public override void OnDetachNative()
    {
        if (NativeView is TimePicker nv)
        {
            // Matches the subscription made in Attach.
            nv.TimeChanged -= HandleTimeChanged;
        }
        base.OnDetachNative();
    }

    /// <summary>
    /// Initializes a new instance of the VTimeInlinePicker class.
    /// </summary>
    public VTimeInlinePicker() : base()
    {
        // The control gets a fixed default height, and SelfSize is routed to the hook below.
        Flex.Height = 200;

        SelfSize = SelfSizeTimeInlinePicker;
    }

    /// <summary>  
    /// Initializes a new instance of the VTimeInlinePicker class.
    /// </summary>
    /// <param name="name"></param>
    public VTimeInlinePicker(string name) : this()
    {
        Name = name;
    }

    protected void SelfSizeTimeInlinePicker(ref float w, ref float h)
    {
        // h is replaced only when GetHeightNative returns a number; otherwise the height passed in
        // stays as it is.
        var nh = GetHeightNative();
        if (!float.IsNaN(nh))
            h = nh;
    }

}
