/*
 * A date picker control that keeps a selected date between a minimum and a maximum, and shows the
 * selection as text in the configured date format, or dd-MM-yyyy when none is configured. Input
 * from the platform arrives through OnDateChange, which records the event, writes the new date
 * straight to the field and queues DateChanged. Set applies any non-null arguments and keeps the
 * current values for the rest.
 */
using System;
using Synotec.Common;

namespace Synotec.Mobile.UI
{
    public class VDatePickerBase : VTextControl
    {
        private DateTime _Selected;
        private DateTime _Minimum;
        private DateTime _Maximum;

        public VDatePickerBase()
        {
            Minimum = DateTime.MinValue;
            // Minimum starts at DateTime.MinValue and Maximum at a hundred years past the current
            // UTC time.
            Maximum = CoreTime.UtcNow.AddYears(100);

            BgColor = "#FFFFFF";
            TextFn = (v) => Selected.ToString(VirtualUI.P?.Config?.DateFormat ?? "dd-MM-yyyy");
        }

        public DateTime Minimum
        {
            get => _Minimum;
            set => AssignAndSet(ref _Minimum, value, nameof(Minimum));
        }

        public DateTime Maximum
        {
            get => _Maximum;
            set => AssignAndSet(ref _Maximum, value, nameof(Maximum));
        }

        public DateTime Selected
        {
            get => _Selected;
            set => AssignAndSet(ref _Selected, value, nameof(Selected));
        }

        public Action<VDatePickerBase> DateChanged { get; set; }

        public void OnDateChange(DateTime? newValue)
        {
            RecordUIEvent(newValue);

            // A null newValue never equals the stored DateTime, so null always passes this check
            // and resets the selection to CoreTime.Now.
            if (_Selected == newValue)
                return;

            // Writes the field directly rather than through the Selected setter, so AssignAndSet
            // is not called for user input.
            _Selected = newValue ?? CoreTime.Now;

            if (DateChanged != null)
                ScheduleInput(() => DateChanged?.Invoke(this));
        }

        public void Set(DateTime? selected = default, int? fontSize = null, string name = null, Action<VDatePickerBase> dateChanged = null, Func<VControl, bool> enabledFn = null, Func<VTextControl, string> textfn = null, bool? excluded = null)
        {
            Selected = selected ?? Selected;
            Name = name ?? Name;
            FontSize = fontSize ?? FontSize;
            DateChanged = dateChanged ?? DateChanged;
            EnabledFn = enabledFn ?? EnabledFn;
            TextFn = textfn ?? TextFn;
            Excluded = excluded ?? Excluded;
        }
    }

}
