using System;
using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Android.Widget;
using Android.Runtime;
using Android.Views.InputMethods;
using Synotec.Mobile.UI;
using static Synotec.Mobile.UI.FlexEngine;
using Android.Views;
using Synotec.Common.Utils;
using Android.Graphics;
using SyneLix.UI;

namespace Synotec.Mobile.UI
{
    /// <summary>
    /// VMultiPicker class for a multi-select Picker UI control
    /// </summary>
    public class VMultiPicker : VPickerBase
    {
        bool _ignoreChange;

        List<int> _selectedIndices;

        #region Members: Native & Attachment

        public override View ToNative()
        {
            var spinnerView = new SpinnerView(GetContext(), isMultiSelect: true);
            Attach(spinnerView);

            return spinnerView;
        }

        public override void Attach(View element, bool isReuse = false)
        {
            base.Attach(element, isReuse);

            var spinner = (NativeView as SpinnerView)?.Spinner;
            // This is a single delegate rather than an event, so attaching again replaces the
            // handler instead of adding a second one.
            if (spinner != null)
                spinner.ItemsSelected = HandleSelectionChanged;
        }

        /// <summary>
        /// NaN means there is no native height, so self-sizing leaves the flex-computed height
        /// unchanged.
        /// </summary>
        float GetHeightNative()
        {
            return float.NaN;
        }

        void HandleSelectionChanged(IEnumerable<int> selectedIndices)
        {
            var spinner = (NativeView as SpinnerView)?.Spinner;
            if (spinner != null && !_ignoreChange)
            {
                OnSelectionChange(selectedIndices.ToList());
            }
        }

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

            var spinner = (NativeView as SpinnerView)?.Spinner;
            if (spinner == null)
                return false;

            switch (propertyName)
            {
                // The selected indices are marked on the items, and the spinner's text is rebuilt
                // from them.
                case nameof(SelectedIndices):
                    Items?.ForEach(i => i.Selected = SelectedIndices?.Contains(i.Index) == true);
                    spinner.SetItems(Items);
                    spinner.ResetAdapter();
                    return true;
                case nameof(Items):
                    // As in the single picker, replacing items can fire a selection callback; the
                    // flag keeps it from looking like user input.
                    _ignoreChange = true;
                    spinner.SetItems(Items);
                    _ignoreChange = false;
                    return true;
            }

            return false;
        }

        public override void OnDetachNative()
        {
            var spinner = (NativeView as SpinnerView)?.Spinner;
            if (spinner != null)
                spinner.ItemsSelected = null;

            base.OnDetachNative();
        }

        #endregion


        #region Constructors

        public VMultiPicker()
        {
            // The self-size hook lets a native height override h; because GetHeightNative returns
            // NaN, h is currently never changed.
            SelfSize = new SelfSizeDelegate(SelfSizeMultiPicker);
        }

        protected void SelfSizeMultiPicker(ref float w, ref float h)
        {
            var height = GetHeightNative();
            if (!float.IsNaN(height))
                h = height;
        }
        #endregion


        #region Declarations

        /// <summary>
        /// Gets a comma-separated list of the selected items (i.e., the values of index positions for Items contained in SelectedIndices) as a String or, if none is selected, an empty string.
        /// </summary>
        public string SelectedText
        {
            // Selection is matched by position through IndexOf, so for duplicate items only the
            // first position counts, and the lookup is quadratic in the item count. A null
            // selection yields an empty string.
            get => string.Join(", ", Items
                .Where(l => SelectedIndices?.Contains(Items.IndexOf(l)) == true)
                .Select(l => l.Text)) ?? string.Empty;
        }

        /// <summary>
        /// Gets or sets the position of the VPicker's currently selected items.
        /// </summary>
        /// <remarks>
        /// Values of -1 indicate an empty entry.
        /// </remarks>
        public List<int> SelectedIndices
        {
            // When SelectedIndicesFn is set it takes precedence over the stored list.
            get => (SelectedIndicesFn == null) ? _selectedIndices : SelectedIndicesFn(this);
            set => this.AssignAndSet(ref _selectedIndices, value);
        }

        public Func<VPickerBase, List<int>> SelectedIndicesFn { get; set; }

        /// <summary>
        /// [Event] Invoked when selection changes.
        /// </summary>
        public Action<VMultiPicker> SelectionChanged { get; set; }

        public void OnSelectionChange(List<int> newSelecteds)
        {
            this.RecordUIEvent(newSelecteds);

            // Equal counts with no element missing count as unchanged, so reordering gives no
            // event; for example {1,2} and {2,1} are treated as equal.
            if (_selectedIndices != null && _selectedIndices.Count == newSelecteds.Count && !_selectedIndices.Except(newSelecteds).Any())
                return;

            // The caller's list is stored as-is, not copied.
            _selectedIndices = newSelecteds;

            if (SelectionChanged != null)
            {
                ScheduleInput(() =>
                {
                    // Handlers receive the picker itself and read SelectedIndices or SelectedText
                    // from it.
                    SelectionChanged?.Invoke(this);
                });
            }
        }

        #endregion


        #region Set

        /// <summary>
        /// Sets one or more of a VMultiPicker's properties and returns a VMultiPicker with the new values set.
        /// </summary>
        /// <returns>
        /// A VMultiPicker of the same name, but with the new properties or methods set.
        /// </returns>
        public VMultiPicker Set(
            string fontColor = null,
            FontStyle? fontStyle = null,
            int? fontSize = null,
            string bgColor = null,
            Func<VControl, bool> enabledFn = null,
            Func<VLabel, string> textFn = null,
            bool? visible = null,
            Func<VVisualElement, bool> visibleFn = null,
            bool? excluded = null,
            List<int> selectedIndices = null,
            Func<VPickerBase, List<int>> selectedIndicesFn = null,
            Func<VPickerBase, List<VPickerItem>> itemsFn = null,
            Action<VMultiPicker> selectionChanged = null)
        {
            BgColor = bgColor ?? _BgColor;
            FontColor = fontColor ?? _FontColor;
            FontStyle = fontStyle ?? _FontStyle;
            FontSize = fontSize ?? _FontSize;
            EnabledFn = enabledFn ?? EnabledFn;
            Visibility = visible != null ? ((bool)visible).ToVisibility() : _Visibility;
            VisibleFn = visibleFn ?? VisibleFn;
            SelectedIndices = selectedIndices ?? SelectedIndices;
            SelectedIndicesFn = selectedIndicesFn ?? SelectedIndicesFn;
            Excluded = excluded ?? Excluded;
            ItemsFn = itemsFn ?? ItemsFn;
            SelectionChanged = selectionChanged ?? SelectionChanged;
            return this;
        }
        #endregion
    }
}
