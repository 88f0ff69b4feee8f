/*
 * Models a check box, 32 by 32 by default, whose IsChecked value changes either from code, through
 * the property or Set, or from the user, through OnCheckedChange. User changes are throttled and
 * recorded as UI events. They are stored directly in the field and then handed to the
 * CheckedChange callback through ScheduleInput.
 */
using System;
using Synotec.Common.Utils;
using Synotec.Mobile.UI;

namespace Synotec.Mobile.UI
{
    public partial class VCheckBox : VControl
    {
        public VCheckBox()
        {
            Flex.Height = 32;
            Flex.Width = 32;
        }

        public VCheckBox(string name):this()
        {
            Name = name;
        }

        EventThrottler CheckedChangedEventThrottler;

        /// <summary>
        /// True only while the native box is being updated from IsChecked; the Android handler
        /// reads it to drop that echo.
        /// </summary>
        bool _changingChecked = false;

        bool _IsChecked;
        public bool IsChecked { get => _IsChecked; set => this.AssignAndSet(ref _IsChecked, value); }

        public Action<bool> CheckedChange { get; set; }

        /// <summary>
        /// Repeated user toggles within 500 ms are dropped, and the box is set back to the value.
        /// The event is recorded even when the value is unchanged.
        /// </summary>
        public void OnCheckedChange(bool newValue)
        {
            if (CheckedChangedEventThrottler == null)
            {
                CheckedChangedEventThrottler = new EventThrottler();
            }
            // A rejected toggle queues a native set of IsChecked, which writes the stored value
            // back onto the box and visually undoes the tap.
            if (!CheckedChangedEventThrottler.TryEnter(500))
            {
                QueueNativeSet(nameof(IsChecked));
                return;
            }
            RecordUIEvent(newValue);

            if (IsChecked == newValue)
            {
                return;
            }
            // Writing the field instead of the property stores the user's value without
            // AssignAndSet, so no native set is queued for a box that already shows it.
            _IsChecked = newValue;
            if (CheckedChange != null)
            {
                ScheduleInput(() => {
                    // The callback reads IsChecked when the scheduled work runs, not newValue, so
                    // it sees any later change.
                    CheckedChange?.Invoke(IsChecked);
                });                
            }
        }

        public void Set(bool? isChecked = null, int? index = null, Action<bool> change = null, Func<VControl, bool> enabledFn = null, Func<VVisualElement, bool> visibleFn = null)
        {
            // IsChecked is assigned through the property, so a changed value is pushed to the
            // native box; null arguments keep current values.
            IsChecked = isChecked ?? _IsChecked;
            VisibleFn = visibleFn ?? VisibleFn;
            Index = index ?? Index;
            CheckedChange = change ?? CheckedChange;
            EnabledFn = enabledFn ?? EnabledFn;
        }
    }
}
