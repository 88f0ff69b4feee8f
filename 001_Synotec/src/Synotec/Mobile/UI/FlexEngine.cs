using System.Runtime.CompilerServices;

namespace Synotec.Mobile.UI
{
    /// <summary>
    /// Flexbox layout of an element tree. Layout gives every visible item of a root its frame:
    /// x and y of its border box relative to its parent's border box, then width and height, in dp.
    /// Sizes include padding and exclude margins. A size of 0 or NaN is unset (auto); a size up to 1
    /// is a fraction of the parent's inner size less the item's own margins on that axis (Width = 1
    /// fills the parent); anything above 1 is a length. Auto sizes come from the content: a leaf
    /// measures itself through its SelfSize delegate, a container from its laid-out children, and a
    /// scroll container takes no size from its content along its scroll axis.
    /// </summary>
    public static class FlexEngine
    {
        /// <summary>
        /// Measures a leaf. On entry width and height hold the sizes already decided for it, or NaN
        /// where it is free; the delegate fills in the ones it can measure (padding included).
        /// </summary>
        public delegate void SelfSizeDelegate(ref float width, ref float height);

        /// <summary>
        /// Self-size results of each root's last full layout, kept for viewport-only passes.
        /// </summary>
        private static readonly ConditionalWeakTable<IFlexItem, Dictionary<(IFlexItem, float, float), (float W, float H)>> _selfSizes = new();

        /// <summary>
        /// A size is set when it is a positive number; 0 and NaN mean auto.
        /// </summary>
        public static bool IsSet(this float value) => value > 0;

        /// <summary>
        /// Lays out the tree under root. The root keeps its own set size (or measures its content
        /// where it has none) and, when it has no parent, sits at its margin. A viewport-only pass
        /// reuses the leaf measurements of the previous pass, since only the height changed.
        /// </summary>
        public static void Layout(IFlexItem root, bool viewportOnly = false)
        {
            if (root == null)
                return;

            new Pass(root, viewportOnly).Run();
        }

        private static bool Definite(float value) => !float.IsNaN(value);

        private static bool IsRow(FlexDirection direction) => direction == FlexDirection.Row || direction == FlexDirection.RowReverse;

        private static bool IsReverse(FlexDirection direction) => direction == FlexDirection.RowReverse || direction == FlexDirection.ColumnReverse;

        /// <summary>
        /// A set size as a length: fractions (up to 1) of basis less the margins, NaN when unset or
        /// when the fraction has no basis.
        /// </summary>
        private static float Resolve(float value, float basis, float margins)
        {
            if (!value.IsSet())
                return float.NaN;
            if (value > 1)
                return value;
            return Definite(basis) ? Math.Max(0, value * basis - margins) : float.NaN;
        }

        /// <summary>
        /// The minimum wins over the maximum; NaN bounds are open.
        /// </summary>
        private static float Clamp(float value, float min, float max)
        {
            if (Definite(max) && value > max)
                value = max;
            if (Definite(min) && value < min)
                value = min;
            return Math.Max(0, value);
        }

        private static bool PreemptsSelf(FlexPreempt preempt) => preempt == FlexPreempt.Self || preempt == FlexPreempt.SelfRecurse;

        private static bool PreemptsChildren(FlexPreempt preempt) => preempt == FlexPreempt.SelfRecurse || preempt == FlexPreempt.ChildrenRecurse;

        /// <summary>
        /// One layout run over one root, with its measurement cache.
        /// </summary>
        private sealed class Pass
        {
            private readonly IFlexItem _root;
            private readonly Dictionary<(IFlexItem, float, float, float, float), (float W, float H)> _measured = new();
            private readonly Dictionary<(IFlexItem, float, float), (float W, float H)> _selfSized;

            public Pass(IFlexItem root, bool viewportOnly)
            {
                _root = root;
                if (viewportOnly && _selfSizes.TryGetValue(root, out var kept))
                {
                    _selfSized = kept;
                }
                else
                {
                    _selfSized = new Dictionary<(IFlexItem, float, float), (float W, float H)>();
                    _selfSizes.AddOrUpdate(root, _selfSized);
                }
            }

            public void Run()
            {
                var flex = _root.Flex;
                var margin = flex.Margin;

                // A nested root is sized against its parent's inner box and keeps the place the
                // parent's layout gave it.
                var parent = _root.Parent;
                float basisW = float.NaN, basisH = float.NaN;
                if (parent != null)
                {
                    basisW = Math.Max(0, parent.Flex.Frame[2] - parent.Flex.Padding.Horizontal());
                    basisH = Math.Max(0, parent.Flex.Frame[3] - parent.Flex.Padding.Vertical());
                }

                var w = Resolve(flex.Width, basisW, margin.Horizontal());
                var h = Resolve(flex.Height, basisH, margin.Vertical());
                if (parent != null)
                {
                    if (!Definite(w) && flex.Frame[2] > 0)
                        w = flex.Frame[2];
                    if (!Definite(h) && flex.Frame[3] > 0)
                        h = flex.Frame[3];
                }

                var minW = Resolve(flex.MinWidth, basisW, margin.Horizontal());
                var maxW = Resolve(flex.MaxWidth, basisW, margin.Horizontal());
                var minH = Resolve(flex.MinHeight, basisH, margin.Vertical());
                var maxH = Resolve(flex.MaxHeight, basisH, margin.Vertical());
                if (Definite(w))
                    w = Clamp(w, minW, maxW);
                if (Definite(h))
                    h = Clamp(h, minH, maxH);

                if (!Definite(w) || !Definite(h))
                {
                    var size = Measure(_root, w, h, maxW, maxH);
                    w = Clamp(size.W, minW, maxW);
                    h = Clamp(size.H, minH, maxH);
                }

                var frame = flex.Frame;
                if (parent == null)
                {
                    frame[0] = margin.Left;
                    frame[1] = margin.Top;
                }
                frame[2] = w;
                frame[3] = h;

                LayoutContent(_root, w, h, PreemptsChildren(flex.PreemptLayout));
            }

            /// <summary>
            /// Places the children of an item whose border box is final.
            /// </summary>
            private void LayoutContent(IFlexItem item, float w, float h, bool preemptChildren)
            {
                if (!(item is IFlexContainer container))
                    return;

                var padding = item.Flex.Padding;
                var innerW = Math.Max(0, w - padding.Horizontal());
                var innerH = Math.Max(0, h - padding.Vertical());
                Lines(container, innerW, innerH, innerW, innerH, true, preemptChildren);
            }

            /// <summary>
            /// The border-box size an item takes from its content. w and h are sizes already
            /// decided (NaN where free); maxW and maxH cap a free size (NaN where unbounded), the
            /// way text wraps at the space it has.
            /// </summary>
            private (float W, float H) Measure(IFlexItem item, float w, float h, float maxW, float maxH)
            {
                var key = (item, w, h, maxW, maxH);
                if (_measured.TryGetValue(key, out var known))
                    return known;

                var size = item.SelfSize == null && item is IFlexContainer container
                    ? MeasureContainer(container, w, h, maxW, maxH)
                    : MeasureLeaf(item, w, h, maxW);

                _measured[key] = size;
                return size;
            }

            private (float W, float H) MeasureLeaf(IFlexItem item, float w, float h, float maxW)
            {
                var padding = item.Flex.Padding;
                if (item.SelfSize == null)
                    return (Definite(w) ? w : padding.Horizontal(), Definite(h) ? h : padding.Vertical());

                var size = SelfSized(item, w, h);

                // Wider than the room it has: measured again at that width (text wraps there).
                if (!Definite(w) && Definite(maxW) && size.W > maxW)
                {
                    size = SelfSized(item, maxW, h);
                    size.W = maxW;
                }

                return (Definite(w) ? w : Definite(size.W) ? Math.Max(0, size.W) : padding.Horizontal(),
                        Definite(h) ? h : Definite(size.H) ? Math.Max(0, size.H) : padding.Vertical());
            }

            private (float W, float H) SelfSized(IFlexItem item, float w, float h)
            {
                var key = (item, w, h);
                if (_selfSized.TryGetValue(key, out var known))
                    return known;

                var width = w;
                var height = h;
                item.SelfSize(ref width, ref height);
                return _selfSized[key] = (width, height);
            }

            private (float W, float H) MeasureContainer(IFlexContainer container, float w, float h, float maxW, float maxH)
            {
                var padding = container.Flex.Padding;
                var padH = padding.Horizontal();
                var padV = padding.Vertical();

                var innerW = Definite(w) ? Math.Max(0, w - padH) : float.NaN;
                var innerH = Definite(h) ? Math.Max(0, h - padV) : float.NaN;
                var capW = Definite(innerW) ? innerW : Definite(maxW) ? Math.Max(0, maxW - padH) : float.NaN;
                var capH = Definite(innerH) ? innerH : Definite(maxH) ? Math.Max(0, maxH - padV) : float.NaN;

                var content = Lines(container, innerW, innerH, capW, capH, false, false);

                var width = w;
                if (!Definite(width))
                {
                    width = content.W + padH;
                    if (Definite(maxW))
                        width = Math.Min(width, maxW);
                }

                var height = h;
                if (!Definite(height))
                {
                    // With the width now chosen, children may wrap or stretch differently, so the
                    // height is taken from a second run at that width.
                    if (!Definite(w))
                        content = Lines(container, Math.Max(0, width - padH), float.NaN, Math.Max(0, width - padH), capH, false, false);
                    height = content.H + padV;
                }

                return (width, height);
            }

            /// <summary>
            /// Flex layout of a container's children in its inner box. innerW and innerH are the
            /// inner sizes when final, otherwise NaN with capW and capH as the room there is. Returns
            /// the size the children take; when commit is set, also writes their frames and lays out
            /// their own children.
            /// </summary>
            private (float W, float H) Lines(IFlexContainer container, float innerW, float innerH, float capW, float capH, bool commit, bool preemptChildren)
            {
                var flex = container.Flex;
                var direction = flex.Direction;
                var row = IsRow(direction);
                var scroll = container is IFlexScrollContainer;

                var innerMain = row ? innerW : innerH;
                var innerCross = row ? innerH : innerW;
                var pctMain = Definite(innerMain) ? innerMain : row ? capW : capH;
                var pctCross = Definite(innerCross) ? innerCross : row ? capH : capW;
                var wrap = flex.Wrap == FlexWrap.Wrap;

                List<IFlexItem> children;
                try
                {
                    children = container.Children.Cast<IFlexItem>().ToList();
                }
                catch (InvalidOperationException)
                {
                    // The child list changed while the pass was reading it.
                    throw new UIHasMutatedException();
                }

                var items = new List<Slot>();
                List<IFlexItem> positioned = null;
                foreach (var child in children)
                {
                    if (child.Visibility == Visibility.Gone)
                        continue;

                    if (child.Flex.Position != null)
                    {
                        (positioned ??= new List<IFlexItem>()).Add(child);
                        continue;
                    }

                    items.Add(new Slot(child, direction, flex.AlignItems, preemptChildren));
                }

                if (flex.OrderChildren)
                    items = items.OrderBy(s => s.Flex.Order).ToList();

                // Preempted items are sized first, so the size functions of the others can read
                // their frames from this pass.
                foreach (var slot in items.Where(s => s.Preempt).Concat(items.Where(s => !s.Preempt)))
                {
                    SizeHypothetical(slot, row, wrap, innerCross, pctMain, pctCross);
                    if (commit)
                    {
                        slot.Flex.Frame[row ? 2 : 3] = slot.Hypothetical;
                        if (Definite(slot.GivenCross))
                            slot.Flex.Frame[row ? 3 : 2] = slot.GivenCross;
                    }
                }

                // Break into lines.
                var lines = new List<Line>();
                var lineLimit = pctMain;
                var line = new Line();
                foreach (var slot in items)
                {
                    var outer = slot.Hypothetical + slot.MarginMain;
                    if (wrap && Definite(lineLimit) && line.Items.Count > 0 && (line.Used + outer).GreaterThan(lineLimit))
                    {
                        lines.Add(line);
                        line = new Line();
                    }

                    line.Items.Add(slot);
                    line.Used += outer;
                }

                if (line.Items.Count > 0)
                    lines.Add(line);

                // Main sizes: grow into free space, or shrink to fit (never in a scroller).
                foreach (var l in lines)
                {
                    foreach (var slot in l.Items)
                        slot.Main = slot.Hypothetical;

                    if (Definite(innerMain))
                        ResolveFlexible(l, innerMain, !scroll);

                    l.Used = l.Items.Sum(s => s.Main + s.MarginMain);
                }

                // Cross sizes and line heights.
                var singleLine = !wrap && Definite(innerCross);
                foreach (var l in lines)
                {
                    foreach (var slot in l.Items)
                    {
                        if (Definite(slot.ExplicitCross))
                        {
                            slot.Cross = Clamp(slot.ExplicitCross, slot.MinCross, slot.MaxCross);
                        }
                        else if (slot.Stretch && singleLine)
                        {
                            slot.Cross = slot.GivenCross;
                        }
                        else
                        {
                            var cap = Definite(pctCross) ? Math.Max(0, pctCross - slot.MarginCross) : float.NaN;
                            if (Definite(slot.MaxCross))
                                cap = Definite(cap) ? Math.Min(cap, slot.MaxCross) : slot.MaxCross;
                            var size = row
                                ? Measure(slot.Item, slot.Main, float.NaN, float.NaN, cap)
                                : Measure(slot.Item, float.NaN, slot.Main, cap, float.NaN);
                            slot.Cross = Clamp(row ? size.H : size.W, slot.MinCross, slot.MaxCross);
                        }
                    }

                    l.Cross = singleLine ? innerCross : l.Items.Max(s => s.Cross + s.MarginCross);
                }

                if (!singleLine && Definite(innerCross) && lines.Count > 0 && flex.AlignContent == FlexAlign.Stretch)
                {
                    var extra = innerCross - lines.Sum(l => l.Cross);
                    if (extra > 0)
                        foreach (var l in lines)
                            l.Cross += extra / lines.Count;
                }

                foreach (var l in lines)
                    foreach (var slot in l.Items.Where(s => s.Stretch))
                        slot.Cross = Clamp(l.Cross - slot.MarginCross, slot.MinCross, slot.MaxCross);

                var contentMain = lines.Count > 0 ? lines.Max(l => l.Used) : 0;
                var contentCross = lines.Sum(l => l.Cross);

                if (commit)
                {
                    Place(container, lines, row, IsReverse(direction),
                        Definite(innerMain) ? innerMain : contentMain,
                        Definite(innerCross) ? innerCross : contentCross);

                    foreach (var slot in items)
                        LayoutContent(slot.Item, slot.Flex.Frame[2], slot.Flex.Frame[3], preemptChildren || PreemptsChildren(slot.Flex.PreemptLayout));

                    if (positioned != null)
                        PlacePositioned(container, positioned, innerW, innerH, preemptChildren);
                }

                return row ? (contentMain, contentCross) : (contentCross, contentMain);
            }

            /// <summary>
            /// The item's hypothetical main size, from its basis, its set size or its content.
            /// </summary>
            private void SizeHypothetical(Slot slot, bool row, bool wrap, float innerCross, float pctMain, float pctCross)
            {
                var flex = slot.Flex;

                slot.ExplicitCross = Resolve(row ? flex.Height : flex.Width, pctCross, slot.MarginCross);
                slot.MinMain = Resolve(row ? flex.MinWidth : flex.MinHeight, pctMain, slot.MarginMain);
                slot.MaxMain = Resolve(row ? flex.MaxWidth : flex.MaxHeight, pctMain, slot.MarginMain);
                slot.MinCross = Resolve(row ? flex.MinHeight : flex.MinWidth, pctCross, slot.MarginCross);
                slot.MaxCross = Resolve(row ? flex.MaxHeight : flex.MaxWidth, pctCross, slot.MarginCross);
                slot.Grow = flex.Grow;
                slot.Shrink = flex.Shrink;
                // An item with no cross size (NaN) that does not measure itself takes the line's
                // cross size whatever its alignment, which then only places it within its maximum;
                // a cross size of 0 sizes it to its content instead.
                slot.Stretch = !Definite(slot.ExplicitCross)
                    && (slot.Align == FlexAlign.Stretch || (float.IsNaN(row ? flex.Height : flex.Width) && slot.Item.SelfSize == null));

                // The cross size is known up front when set, or when the item stretches across a
                // single line of known size.
                slot.GivenCross = Definite(slot.ExplicitCross)
                    ? Clamp(slot.ExplicitCross, slot.MinCross, slot.MaxCross)
                    : slot.Stretch && !wrap && Definite(innerCross)
                        ? Clamp(innerCross - slot.MarginCross, slot.MinCross, slot.MaxCross)
                        : float.NaN;

                var basis = float.NaN;
                var flexBasis = flex.Basis;
                if (!flexBasis.IsAuto)
                    basis = flexBasis.IsRelative
                        ? (Definite(pctMain) ? Math.Max(0, flexBasis.Length * pctMain - slot.MarginMain) : float.NaN)
                        : Math.Max(0, flexBasis.Length);

                if (!Definite(basis))
                    basis = Resolve(row ? flex.Width : flex.Height, pctMain, slot.MarginMain);

                if (!Definite(basis))
                {
                    if (slot.Item is IFlexScrollContainer scroller && IsRow(scroller.Flex.Direction) == row)
                    {
                        // A scroller along this axis is as long as it is given, not as its content.
                        basis = row ? flex.Padding.Horizontal() : flex.Padding.Vertical();
                    }
                    else
                    {
                        var cap = Definite(slot.GivenCross) || !Definite(pctCross) ? float.NaN : Math.Max(0, pctCross - slot.MarginCross);
                        if (Definite(cap) && Definite(slot.MaxCross))
                            cap = Math.Min(cap, slot.MaxCross);
                        var size = row
                            ? Measure(slot.Item, float.NaN, slot.GivenCross, float.NaN, cap)
                            : Measure(slot.Item, slot.GivenCross, float.NaN, cap, float.NaN);
                        basis = row ? size.W : size.H;
                    }
                }

                slot.Hypothetical = Clamp(basis, slot.MinMain, slot.MaxMain);
            }

            /// <summary>
            /// Shares the free main space of a line: growing items by their Grow, shrinking items
            /// by Shrink weighted by their size. An item stopped by its min or max keeps that size
            /// and the rest is shared again among the others.
            /// </summary>
            private static void ResolveFlexible(Line line, float innerMain, bool canShrink)
            {
                var free = innerMain - line.Items.Sum(s => s.Hypothetical + s.MarginMain);
                if (free.IsCloseTo(0))
                    return;

                var growing = free > 0;
                if (!growing && !canShrink)
                    return;

                var open = line.Items
                    .Where(s => growing ? s.Grow > 0 : s.Shrink > 0 && s.Hypothetical > 0)
                    .ToList();

                while (open.Count > 0)
                {
                    free = innerMain - line.Items.Sum(s => (open.Contains(s) ? s.Hypothetical : s.Main) + s.MarginMain);
                    var weights = open.Select(s => growing ? s.Grow : s.Shrink * s.Hypothetical).ToList();
                    var total = weights.Sum();
                    if (total <= 0)
                        break;

                    var violation = 0f;
                    var clamped = new float[open.Count];
                    var targets = new float[open.Count];
                    for (var i = 0; i < open.Count; i++)
                    {
                        var slot = open[i];
                        targets[i] = slot.Hypothetical + free * weights[i] / total;
                        clamped[i] = Clamp(targets[i], slot.MinMain, slot.MaxMain);
                        violation += clamped[i] - targets[i];
                    }

                    if (violation.IsCloseTo(0))
                    {
                        for (var i = 0; i < open.Count; i++)
                            open[i].Main = clamped[i];
                        break;
                    }

                    // Freeze the items that hit a bound in the direction of the total violation.
                    var next = new List<Slot>();
                    for (var i = 0; i < open.Count; i++)
                    {
                        var hitMin = clamped[i] > targets[i];
                        var hitMax = clamped[i] < targets[i];
                        if ((violation > 0 && hitMin) || (violation < 0 && hitMax))
                            open[i].Main = clamped[i];
                        else
                            next.Add(open[i]);
                    }

                    open = next;
                }
            }

            /// <summary>
            /// Positions the items of every line (Justify along the main axis, AlignContent for the
            /// lines, AlignItems or AlignSelf within a line) and writes their frames.
            /// </summary>
            private static void Place(IFlexContainer container, List<Line> lines, bool row, bool reverse, float mainSize, float crossSize)
            {
                var flex = container.Flex;
                var padding = flex.Padding;

                var crossFree = Math.Max(0, crossSize - lines.Sum(l => l.Cross));
                Spread(flex.AlignContent, crossFree, lines.Count, out var crossCursor, out var lineGap);

                foreach (var line in lines)
                {
                    var free = Math.Max(0, mainSize - line.Used);
                    Spread(flex.Justify, free, line.Items.Count, out var cursor, out var gap);

                    foreach (var slot in line.Items)
                    {
                        var mainPos = cursor + slot.MarginMainStart;
                        cursor += slot.Main + slot.MarginMain + gap;
                        if (reverse)
                            mainPos = mainSize - mainPos - slot.Main;

                        var space = line.Cross - slot.Cross - slot.MarginCross;
                        var offset = slot.Align == FlexAlign.End ? space
                            : slot.Align == FlexAlign.Center ? space / 2
                            : 0;
                        var crossPos = crossCursor + slot.MarginCrossStart + offset;

                        var frame = slot.Flex.Frame;
                        frame[0] = padding.Left + (row ? mainPos : crossPos);
                        frame[1] = padding.Top + (row ? crossPos : mainPos);
                        frame[2] = row ? slot.Main : slot.Cross;
                        frame[3] = row ? slot.Cross : slot.Main;
                    }

                    crossCursor += line.Cross + lineGap;
                }
            }

            /// <summary>
            /// Where the first of count items starts and the gap between them, for free space
            /// distributed by align.
            /// </summary>
            private static void Spread(FlexAlign align, float free, int count, out float start, out float gap)
            {
                start = 0;
                gap = 0;
                switch (align)
                {
                    case FlexAlign.End:
                        start = free;
                        break;
                    case FlexAlign.Center:
                        start = free / 2;
                        break;
                    case FlexAlign.SpaceBetween:
                        if (count > 1)
                            gap = free / (count - 1);
                        break;
                    case FlexAlign.SpaceEvenly:
                        start = gap = free / (count + 1);
                        break;
                    case FlexAlign.SpaceAround:
                        if (count > 0)
                            gap = free / count;
                        start = gap / 2;
                        break;
                }
            }

            /// <summary>
            /// Items with a Position sit outside the lines, at that offset from the container's
            /// inner box, with their set size or the size of their content.
            /// </summary>
            private void PlacePositioned(IFlexContainer container, List<IFlexItem> positioned, float innerW, float innerH, bool preemptChildren)
            {
                var padding = container.Flex.Padding;
                foreach (var item in positioned)
                {
                    var flex = item.Flex;
                    var margin = flex.Margin;
                    var position = flex.Position.Value;

                    var w = Resolve(flex.Width, innerW, margin.Horizontal());
                    var h = Resolve(flex.Height, innerH, margin.Vertical());
                    if (!Definite(w) || !Definite(h))
                    {
                        var size = Measure(item, w, h, Math.Max(0, innerW - margin.Horizontal() - position.Left), float.NaN);
                        w = size.W;
                        h = size.H;
                    }

                    w = Clamp(w, Resolve(flex.MinWidth, innerW, margin.Horizontal()), Resolve(flex.MaxWidth, innerW, margin.Horizontal()));
                    h = Clamp(h, Resolve(flex.MinHeight, innerH, margin.Vertical()), Resolve(flex.MaxHeight, innerH, margin.Vertical()));

                    var frame = flex.Frame;
                    frame[0] = padding.Left + position.Left + margin.Left;
                    frame[1] = padding.Top + position.Top + margin.Top;
                    frame[2] = w;
                    frame[3] = h;

                    LayoutContent(item, w, h, preemptChildren || PreemptsChildren(flex.PreemptLayout));
                }
            }
        }

        /// <summary>
        /// One item's working values in its container's layout, on the container's axes.
        /// </summary>
        private sealed class Slot
        {
            public Slot(IFlexItem item, FlexDirection direction, FlexAlign alignItems, bool preemptChildren)
            {
                Item = item;
                Flex = item.Flex;

                var row = IsRow(direction);
                var reverse = IsReverse(direction);
                var margin = Flex.Margin;
                var start = row ? margin.Left : margin.Top;
                var end = row ? margin.Right : margin.Bottom;
                MarginMainStart = reverse ? end : start;
                MarginMain = start + end;
                MarginCrossStart = row ? margin.Top : margin.Left;
                MarginCross = margin.Thickness(row);

                Align = Flex.AlignSelf == FlexAlign.Auto ? alignItems : Flex.AlignSelf;
                Preempt = preemptChildren || PreemptsSelf(Flex.PreemptLayout);
            }

            public IFlexItem Item { get; }
            public FlexSettings Flex { get; }
            public FlexAlign Align { get; }
            public bool Preempt { get; }

            public float MarginMainStart { get; }
            public float MarginMain { get; }
            public float MarginCrossStart { get; }
            public float MarginCross { get; }

            public float ExplicitCross { get; set; }
            public float GivenCross { get; set; }
            public float MinMain { get; set; }
            public float MaxMain { get; set; }
            public float MinCross { get; set; }
            public float MaxCross { get; set; }
            public float Grow { get; set; }
            public float Shrink { get; set; }
            public bool Stretch { get; set; }

            public float Hypothetical { get; set; }
            public float Main { get; set; }
            public float Cross { get; set; }
        }

        /// <summary>
        /// One line of a container: its items, the main length they use and its cross size.
        /// </summary>
        private sealed class Line
        {
            public List<Slot> Items { get; } = new();
            public float Used { get; set; }
            public float Cross { get; set; }
        }
    }
}
