/*
 * An abstract picker base that holds a placeholder and a list of items. Each can be a stored value
 * or a delegate that is called on every read. VPickerItem carries the index, display text and
 * selected flag for one entry.
 */
using System;
using Synotec.Common.Utils;
using System.Collections.Generic;

namespace Synotec.Mobile.UI
{
    public abstract class VPickerBase : VTextControl
    {
        private string _Placeholder;
        private List<VPickerItem> _Items;

        public VPickerBase()
        {
            _BgColor = "#FFFFFF";
            _CornerRadius = VirtualUI.S.CornersAll;
            Flex.Height = 44;
        }

        public string Placeholder
        {
            // When PlaceholderFn is set it takes priority, so assigning Placeholder has no visible
            // effect until PlaceholderFn is cleared.
            get => PlaceholderFn != null ? PlaceholderFn(this) : _Placeholder;
            set => AssignAndSet(ref _Placeholder, value, nameof(Placeholder));
        }
        public Func<VPickerBase, string> PlaceholderFn { get; set; }

        /// <summary>
        /// Marked IgnoreState; when ItemsFn is set it runs on each read, so callers may get a new
        /// list every time.
        /// </summary>
        [IgnoreState]
        public List<VPickerItem> Items
        {
            get => ItemsFn != null ? ItemsFn(this) : _Items;
            set => AssignAndSet(ref _Items, value, nameof(Items));
        }
        public Func<VPickerBase, List<VPickerItem>> ItemsFn { get; set; }
    }

    public class VPickerItem
    {
        public int Index { get; set; }
        public string Text { get; set; }
        public bool Selected { get; set; }

        public VPickerItem()
        {
        }

        public VPickerItem(int index, string text, bool selected)
        :this()
        {
            Index = index;
            Text = text;
            Selected = selected;
        }
    }
}
