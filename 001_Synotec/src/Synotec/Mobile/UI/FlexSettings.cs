/*
 * Holds one flex item's layout settings. Several size, grow, spacing and alignment properties pair
 * a backing field with an optional Func override: the getter prefers the Func result, while the
 * setter stores the field and, on a real change, asks the item bound by Init to queue a layout.
 * The remaining properties are plain auto-properties that queue nothing. NaN marks an unset
 * dimension.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using ServiceStack;

namespace Synotec.Mobile.UI
{
    public class FlexSettings : IDisposable
    {
        private FlexAlign _alignSelf = FlexAlign.Auto;
        private IFlexItem _item;
        private float _grow;
        /// <summary>
        /// NaN means unset. Equals treats NaN as equal to NaN, so assigning NaN again queues
        /// nothing, but == in SetBounds never matches it.
        /// </summary>
        private float _height = float.NaN;
        private float _minHeight = float.NaN;
        private float _maxHeight = float.NaN;
        private FlexSpacing _margin;
        private int _order;
        private FlexSpacing _padding;
        private float _width = float.NaN;
        private float _minWidth = float.NaN;
        private float _maxWidth = float.NaN;

        public FlexSettings()
        {
        }

        public FlexSettings(float width, float height)
        {
            Width = width;
            Height = height;
        }

        /// <summary>
        /// Until Init binds an item, setters only store values. Returns this for chaining.
        /// </summary>
        public FlexSettings Init(IFlexItem item)
        {
            _item = item;
            return this;
        }

        public bool OrderChildren { get; set; }

        public FlexAlign AlignContent { get; set; } = FlexAlign.Stretch;
        public FlexAlign AlignItems { get; set; } = FlexAlign.Stretch;

        public FlexAlign AlignSelf
        {
            // When AlignSelfFn is set, assigning AlignSelf still updates the field and queues
            // layout, yet the getter keeps returning the Func result; the other Fn pairs behave
            // the same.
            get => AlignSelfFn?.Invoke() ?? _alignSelf;
            set => this.AssignAndQueueLayout(ref _alignSelf, value);
        }

        public Func<FlexAlign> AlignSelfFn { get; set; }

        public FlexBasis Basis { get; set; } = FlexBasis.Auto;
        public FlexDirection Direction { get; set; }

        public float Grow
        {
            get => GrowFn?.Invoke() ?? _grow;
            set => this.AssignAndQueueLayout(ref _grow, value);
        }

        public Func<float> GrowFn { get; set; }

        public float Height
        {
            get => HeightFn?.Invoke() ?? _height;
            set => this.AssignAndQueueLayout(ref _height, value);
        }

        public Func<float> HeightFn { get; set; }

        public float MinHeight
        {
            get => MinHeightFn?.Invoke() ?? _minHeight;
            set => this.AssignAndQueueLayout(ref _minHeight, value);
        }

        public Func<float> MinHeightFn { get; set; }

        public float MaxHeight
        {
            get => MaxHeightFn?.Invoke() ?? _maxHeight;
            set => this.AssignAndQueueLayout(ref _maxHeight, value);
        }

        public Func<float> MaxHeightFn { get; set; }

        public FlexAlign Justify { get; set; } = FlexAlign.Start;

        public FlexSpacing Margin
        {
            get => MarginFn?.Invoke() ?? _margin;
            set => this.AssignAndQueueLayout(ref _margin, value);
        }

        public Func<FlexSpacing> MarginFn { get; set; }

        public int Order
        {
            get => _order;
            set
            {
                // A nonzero order flags the parent to sort its children. Resetting to 0 leaves
                // that flag set, and no layout is queued either way.
                if ((_order = value) != 0)
                    if (_item?.Parent != null)
                        _item.Parent.Flex.OrderChildren = true;
            }
        }

        public FlexSpacing Padding
        {
            get => PaddingFn?.Invoke() ?? _padding;
            set => this.AssignAndQueueLayout(ref _padding, value);
        }

        public Func<FlexSpacing> PaddingFn { get; set; }

        public FlexSpacing? Position { get; set; }

        public float Shrink { get; set; } = 1;

        public float Width
        {
            get => WidthFn?.Invoke() ?? _width;
            set => this.AssignAndQueueLayout(ref _width, value);
        }

        public Func<float> WidthFn { get; set; }

        public float MinWidth
        {
            get => MinWidthFn?.Invoke() ?? _minWidth;
            set => this.AssignAndQueueLayout(ref _minWidth, value);
        }

        public Func<float> MinWidthFn { get; set; }

        public float MaxWidth
        {
            get => MaxWidthFn?.Invoke() ?? _maxWidth;
            set => this.AssignAndQueueLayout(ref _maxWidth, value);
        }

        public Func<float> MaxWidthFn { get; set; }

        public FlexWrap Wrap { get; set; }


        /// <summary>
        /// Holds four floats; SetBounds writes index 2 with the width and index 3 with the height.
        /// </summary>
        public float[] Frame { get; } = new float[4];

        public FlexPreempt PreemptLayout { get; set; }

        /// <summary>
        /// Compares against the getters, which may return Fn results, but writes the backing fields
        /// directly, so exactly one QueueLayout call carries the viewportOnly flag. When omitted,
        /// viewportOnly is true if only the height changed: from 320×480, SetBounds(320, 600) gives
        /// true and SetBounds(400, 600) gives false.
        /// </summary>
        public void SetBounds(float width, float height, bool? viewportOnly = null)
        {
            if (Width == width && Height == height)
                return;
            if (viewportOnly == null)
                viewportOnly = Width == width;
            _width = Frame[2] = width;
            _height = Frame[3] = height;
            _item?.QueueLayout(viewportOnly: viewportOnly.Value);
        }

        protected void AssignAndQueueLayout<T>(ref T prop, T value, [CallerMemberName] string propName = "")
        {
            // Boxed Equals, so value types like FlexSpacing are compared field by field.
            if (Equals(prop, value))
                return;
            prop = value;
            // The name comes from CallerMemberName, for example "Width" when called from the Width
            // setter.
            _item?.QueueLayout(propName);
        }

        public void Dispose()
        {
            _item = null;
        }

        /// <summary>
        /// Reading each property runs its getter, so any Fn delegates are invoked. Delegate-typed
        /// properties print as HasName:true or HasName:false, and values whose text contains a
        /// colon are wrapped in braces, such as Margin:{l:0 t:0 r:0 b:0}.
        /// </summary>
        public override string ToString() => VPropertyManager.GetAllProperties(GetType()).Select(p => p.Value)
            .Where(p => p.PropertyType != null)
            .Select(p =>
            {
                var value = p.GetValue(this);
                if (typeof(MulticastDelegate).IsAssignableFrom(p.PropertyType))
                    return $"Has{p.Name}:{value != null}";
                if (value == null)
                    return $"{p.Name}:null";
                return $"{p.Name}:{(value.ToString().Contains(":") ? $"{{{value}}}" : value)}";
            })
            .Join(", ");
    }
}
