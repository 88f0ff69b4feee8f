/*
 * An abstract time picker control that keeps a selected DateTime, a minute step and a 24-hour
 * flag, and shows the selection in the configured time format, or HH:mm when none is configured.
 * OnTimeChange handles input from the platform control: it records the event, stores the new value
 * in the field and queues TimeChanged. Set applies any non-null arguments and keeps the existing
 * values for the rest.
 */
using System;

namespace Synotec.Mobile.UI
{

    public abstract class VTimePickerBase : VTextControl
    {
        private int _MinuteInterval = 0;
        private DateTime _Selected;

        public VTimePickerBase()
        {
            BgColor = "#FFFFFF";
            // The shown text depends only on the format string; Display24Hour is not consulted
            // here.
            TextFn = (v) => Selected.ToString(VirtualUI.P?.Config?.TimeFormat ?? "HH:mm");
        }

        public bool Display24Hour { get; set; }

        public int MinuteInterval
        {
            get => _MinuteInterval;
            set => AssignAndSet(ref _MinuteInterval, value, nameof(MinuteInterval));
        }

        public DateTime Selected
        {
            get => _Selected;
            set => AssignAndSet(ref _Selected, value, nameof(Selected));
        }

        public Action<VTimePickerBase> TimeChanged { get; set; }

        public void OnTimeChange(DateTime? newValue)
        {
            RecordUIEvent(newValue);

            // A null newValue never equals the stored DateTime, so null always continues to the
            // reset below.
            if (_Selected == newValue)
                return;

            // Null becomes midnight on 1 January 1980. The field is written directly, bypassing
            // AssignAndSet.
            _Selected = newValue ?? new DateTime(1980, 1, 1, 0, 0, 0);

            if (TimeChanged != null)
                ScheduleInput(() => TimeChanged?.Invoke(this));
        }

        public void Set(DateTime? selected = default, int? fontSize = null, string name = null, bool? display24Hour = null, int? minuteInterval = null, Action<VTimePickerBase> timeChanged = null, Func<VControl, bool> enabledFn = null, Func<VTextControl, string> textfn = null, bool? excluded = null)
        {
            Selected = selected ?? Selected;
            Name = name ?? Name;
            FontSize = fontSize ?? FontSize;
            TimeChanged = timeChanged ?? TimeChanged;
            EnabledFn = enabledFn ?? EnabledFn;
            Display24Hour = display24Hour ?? Display24Hour;
            MinuteInterval = minuteInterval ?? MinuteInterval;
            TextFn = textfn ?? TextFn;
            Excluded = excluded ?? Excluded;
        }
    }
}
