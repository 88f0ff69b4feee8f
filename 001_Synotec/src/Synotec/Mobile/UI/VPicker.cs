/*
 * Wraps a single-select SpinnerView as a picker control whose selection is kept as one index. The
 * index is either stored or computed by SelectedIndexFn. Property changes reach the native spinner
 * through SetNativeProperty, which reloads Items and, for SelectedIndex, sets the spinner
 * position. User picks flow back through HandleSelectionChanged to OnSelectionChange, which stores
 * the new index and schedules the SelectionChanged callback. The _ignoreChange flag suppresses
 * selection events while the item list is being replaced.
 */
using System;
using System.Collections.Generic;
using Android.Content;
using Android.Widget;
using Android.Runtime;
using Android.Views.InputMethods;
using Synotec.Mobile.UI;
using Android.Views;
using Synotec.Common.Utils;
using Android.Graphics;
using SyneLix.UI;

namespace Synotec.Mobile.UI
{
    /// <summary>
    /// VPicker class for a Picker UI control. 
    /// </summary>
    public class VPicker : VPickerBase
    {
        /// <summary>
        /// True only while Items is being pushed to the spinner, so selection events raised by that
        /// reload are not taken as user picks.
        /// </summary>
        bool _ignoreChange;

        /// <summary>
        /// Defaults to 0, so a new picker reports the first position as selected rather than -1.
        /// </summary>
        int _SelectedIndex;

        #region Members: Native & Attachment

        public override View ToNative()
        {
            var spinnerView = new SpinnerView(GetContext());
            Attach(spinnerView);

            return spinnerView;
        }

        /// <summary>
        /// Items are loaded and the stored selection applied before the handler is added, so this
        /// setup does not raise a selection change.
        /// </summary>
        public override void Attach(View element, bool isReuse = false)
        {
            base.Attach(element, isReuse);

            var spinner = (NativeView as SpinnerView)?.Spinner;
            if (spinner == null)
                return;

            spinner.SetItems(Items);
            spinner.SetSelection(SelectedIndex, false);
            spinner.ItemSelected += HandleSelectionChanged;
        }

        /// <summary>
        /// Reads the position from the spinner itself rather than from the event arguments.
        /// </summary>
        void HandleSelectionChanged(object sender, AdapterView.ItemSelectedEventArgs e)
        {
            if (sender is Spinner spinner && !_ignoreChange)
            {
                OnSelectionChange(spinner.SelectedItemPosition);
            }
        }

        /// <summary>
        /// Each successful UI update queues an Items reload.
        /// </summary>
        public override bool UpdateUI(bool updateAllProps = false)
        {
            if (!base.UpdateUI(updateAllProps))
                return false;

            var spinner = (NativeView as SpinnerView)?.Spinner;
            if (spinner == null)
                return false;

            QueueNativeSet(nameof(Items));

            return true;
        }

        public override bool SetNativeProperty([System.Runtime.CompilerServices.CallerMemberName] string propertyName = "")
        {
            if (base.SetNativeProperty(propertyName))
                return true;

            var nativePicker = (NativeView as SpinnerView)?.Spinner;
            if (nativePicker == null)
                return false;

            switch (propertyName)
            {
                // Items are set again before the selection, so the position applies to the current
                // list.
                case nameof(SelectedIndex):
                    nativePicker.SetItems(Items);
                    nativePicker.SetSelection(SelectedIndex);
                    return true;
                case nameof(Items):
                    _ignoreChange = true;
                    nativePicker.SetItems(Items);
                    _ignoreChange = false;
                    return true;
            }

            return false;
        }

        public override void OnDetachNative()
        {
            var spinner = (NativeView as SpinnerView)?.Spinner;
            if (spinner != null)
                spinner.ItemSelected -= HandleSelectionChanged;

            base.OnDetachNative();
        }

        #endregion


        #region Constructors

        public VPicker() { }
        
        public VPicker(string name)
        {
            Name = name;
        }

        #endregion


        #region Declarations

        /// <summary>
        /// Gets the currently selected Text or, if none is selected, an empty string.
        /// </summary>
		public string SelectedText
		{
			// Reads Items and SelectedIndex once each, so their functions are evaluated only once.
			get
			{
				var items = Items;
				var index = SelectedIndex;
				// Out-of-range positions give an empty string. With three items, index 3 or -1
				// yields "", and index 1 yields the second item's text, or "" if that text is
				// null.
				return (items != null && index >= 0 && index < items.Count ? items[index].Text : null) ?? string.Empty;
			}
        }

        /// <summary>
        /// Gets or sets the position of the VPicker's currently selected item.
        /// </summary>
        /// <remarks>
        /// If the value is -1, no item is selected.
        /// </remarks>
        public int SelectedIndex
        {
            // When SelectedIndexFn is set, it takes priority over the stored value, including one
            // set by OnSelectionChange.
            get => (SelectedIndexFn == null) ? _SelectedIndex : SelectedIndexFn(this);
            set => this.AssignAndSet(ref _SelectedIndex, value);
        }

        public Func<VPickerBase, int> SelectedIndexFn { get; set; }

        /// <summary>
        /// [Event] Invoked when the selection changes.
        /// </summary>
        /// <remarks>
        /// The newValue parameter is the index of the newly selected item.
        /// </remarks>
        public Action<int, int> SelectionChanged { get; set; }

        /// <summary>
        /// The event is recorded even when the position is unchanged. The new value goes straight
        /// into the backing field, so no native set is queued for a change that came from the
        /// spinner.
        /// </summary>
        public void OnSelectionChange(int newValue)
        {
            this.RecordUIEvent(newValue);

            if (_SelectedIndex == newValue)
                return;

            _SelectedIndex = newValue;

            if (SelectionChanged != null)
            {
                ScheduleInput(() =>
                {
                    // Passes the picker's Index and the new position, not the old position.
                    SelectionChanged?.Invoke(Index, newValue);
                });
            }
        }

        #endregion


        #region Set

        /// <summary>
        /// Sets more than one of VPicker's properties and returns an instance of the resulting VPicker.
        /// </summary>
        /// <returns>
        /// The same VPicker, now with the set property or properties.
        /// </returns>
        public VPicker Set(
            string fontColor = null,
            FontStyle? fontStyle = null,
            int? fontSize = null,
            string bgColor = null,
            Func<VControl, bool> enabledFn = null,
            Func<VTextControl, string> textFn = null,
            bool? visible = null,
            Func<VVisualElement, bool> visibleFn = null,
            bool? excluded = null,
            int? selectedIndex = null,
            Func<VPickerBase, int> selectedIndexFn = null,
            Func<VPickerBase, List<VPickerItem>> itemsFn = null,
            Action<int, int> selectionChanged = null,
            string placeholder = null,
            Func<VPickerBase, string> placeholderFn = null)
        {
            // Each null argument keeps the current value; styling fields fall back to their
            // backing fields rather than their properties.
            BgColor = bgColor ?? _BgColor;
            FontColor = fontColor ?? _FontColor;
            FontStyle = fontStyle ?? _FontStyle;
            FontSize = fontSize ?? _FontSize;
            EnabledFn = enabledFn ?? EnabledFn;
            TextFn = textFn ?? TextFn;
            Visibility = visible != null ? ((bool)visible).ToVisibility() : _Visibility;
            VisibleFn = visibleFn ?? VisibleFn;
            Excluded = excluded ?? Excluded;
            // SelectedIndex is assigned before SelectedIndexFn, so its fallback read goes through
            // the previous function, if any, and stores that result.
            SelectedIndex = selectedIndex ?? SelectedIndex;
            SelectedIndexFn = selectedIndexFn ?? SelectedIndexFn;
            ItemsFn = itemsFn ?? ItemsFn;
            SelectionChanged = selectionChanged ?? SelectionChanged;
            Placeholder = placeholder ?? Placeholder;
            PlaceholderFn = placeholderFn?? PlaceholderFn;
            return this;
        }

        #endregion
    }
}
