// Part of the stand-in for the Android platform API (no registry serves Mono.Android for .NET here).
using System;
using System.Collections.Generic;
using Android.Content;
using Android.Runtime;
using Android.StandIn;
using Android.Util;
using Android.Views;

namespace Android.Widget
{
    /// <summary>
    /// A view whose children are the rows of an adapter. The rows are (re)built from the adapter on the main thread
    /// after the adapter is set or reports a change (all rows, in order); ItemClick and ItemSelected are raised by
    /// PerformItemClick and by selection changes.
    /// </summary>
    public abstract class AdapterView : ViewGroup
    {
        public const int InvalidPosition = -1;
        public const int ItemViewTypeIgnore = -1;
        public const long InvalidRowId = long.MinValue;

        bool populating, populateQueued;
        int selectedPosition = InvalidPosition, notifiedPosition = InvalidPosition;
        BaseAdapter observed;

        protected AdapterView(Context context) : base(context)
        {
        }

        protected AdapterView(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }

        protected AdapterView(Context context, IAttributeSet attrs, int defStyleAttr) : base(context, attrs, defStyleAttr)
        {
        }

        protected AdapterView(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer)
        {
        }

        internal abstract IAdapter RawAdapter { get; }

        internal void AdapterChanged()
        {
            if (observed != null)
            {
                observed.DataSetChanged -= OnDataChanged;
                observed.DataSetInvalidated -= OnDataChanged;
            }
            observed = RawAdapter as BaseAdapter;
            if (observed != null)
            {
                observed.DataSetChanged += OnDataChanged;
                observed.DataSetInvalidated += OnDataChanged;
            }
            ClampSelection();
            QueuePopulate();
        }

        /// <summary>As on Android, a change of the adapter's data keeps the selection until the next layout (Populate), so
        /// clearing and refilling the rows in one go leaves the selected position where it was.</summary>
        void OnDataChanged() => QueuePopulate();

        void ClampSelection()
        {
            var count = RawAdapter?.Count ?? 0;
            if (selectedPosition >= count)
                selectedPosition = count - 1;
            if (selectedPosition < 0 && count > 0 && SelectsFirstItem)
                selectedPosition = 0;
        }

        internal virtual bool SelectsFirstItem => false;

        void QueuePopulate()
        {
            if (populateQueued)
                return;
            populateQueued = true;
            MainThread.Post(() =>
            {
                populateQueued = false;
                Populate();
            }, this);
        }

        /// <summary>Builds one child per adapter item (reusing the old row of that position and view type when there is one).</summary>
        internal void Populate()
        {
            var adapter = RawAdapter;
            var old = new List<View>();
            for (int i = 0; i < ChildCount; i++)
                old.Add(GetChildAt(i));
            populating = true;
            try
            {
                RemoveAllViews();
                int count = adapter?.Count ?? 0;
                // Every adapter item gets its own child row here. Android's list views create rows
                // only for the items that fit on screen.
                for (int i = 0; i < count; i++)
                {
                    var convert = i < old.Count && old[i].Parent == null ? old[i] : null;
                    var row = MakeRow(adapter, i, convert);
                    if (row == null)
                        continue;
                    if (row.Parent is ViewGroup p)
                        p.RemoveView(row);
                    AddView(row, -1, row.LayoutParameters ?? new AbsListView.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.WrapContent));
                }
            }
            finally
            {
                populating = false;
            }
            ClampSelection();
            CheckSelectionChanged();
        }

        internal virtual View MakeRow(IAdapter adapter, int position, View convertView) => adapter.GetView(position, convertView, this);

        public override void AddView(View child, int index, LayoutParams @params)
        {
            if (!populating)
                throw new Java.Lang.UnsupportedOperationException("addView(View, int, LayoutParams) is not supported in AdapterView");
            base.AddView(child, index, @params);
        }

        public override void RemoveView(View child)
        {
            if (!populating)
                throw new Java.Lang.UnsupportedOperationException("removeView(View) is not supported in AdapterView");
            base.RemoveView(child);
        }

        public override void RemoveAllViews()
        {
            if (!populating)
                throw new Java.Lang.UnsupportedOperationException("removeAllViews() is not supported in AdapterView");
            base.RemoveAllViews();
        }

        public int Count => RawAdapter?.Count ?? 0;

        /// <summary>
        /// This stub always reports 0 as the first visible position and Count - 1 as the last, as
        /// if every row were on screen. Android's list views report only the rows actually shown
        /// after scrolling.
        /// </summary>
        public int FirstVisiblePosition => 0;

        public int LastVisiblePosition => Count - 1;

        /// <summary>
        /// Positions at or past Count give null here, and GetItemIdAtPosition gives InvalidRowId.
        /// Android checks only for a null adapter or a negative position and passes larger
        /// positions to the adapter.
        /// </summary>
        public Java.Lang.Object GetItemAtPosition(int position) => position < 0 || position >= Count ? null : RawAdapter.GetItem(position);

        public long GetItemIdAtPosition(int position) => position < 0 || position >= Count ? InvalidRowId : RawAdapter.GetItemId(position);

        /// <summary>The position of the row that holds the view, or InvalidPosition.</summary>
        public int GetPositionForView(View view)
        {
            for (View v = view; v != null; v = v.Parent as View)
                if (v.Parent == this)
                    return IndexOfChild(v);
            return InvalidPosition;
        }

        // ---- selection ----

        public int SelectedItemPosition => selectedPosition;

        public long SelectedItemId => GetItemIdAtPosition(selectedPosition);

        public Java.Lang.Object SelectedItem => GetItemAtPosition(selectedPosition);

        public View SelectedView => selectedPosition >= 0 && selectedPosition < ChildCount ? GetChildAt(selectedPosition) : null;

        public virtual void SetSelection(int position)
        {
            if (position < 0 || position >= Count)
                return;
            selectedPosition = position;
            MainThread.Post(CheckSelectionChanged, this);
        }

        void CheckSelectionChanged()
        {
            if (selectedPosition == notifiedPosition)
                return;
            notifiedPosition = selectedPosition;
            if (selectedPosition >= 0 && selectedPosition < Count)
                itemSelected?.Invoke(this, new ItemSelectedEventArgs(this, SelectedView, selectedPosition, GetItemIdAtPosition(selectedPosition)));
            else
                nothingSelected?.Invoke(this, new NothingSelectedEventArgs(this));
        }

        // ---- events ----

        EventHandler<ItemClickEventArgs> itemClick;
        EventHandler<ItemLongClickEventArgs> itemLongClick;
        EventHandler<ItemSelectedEventArgs> itemSelected;
        EventHandler<NothingSelectedEventArgs> nothingSelected;

        public event EventHandler<ItemClickEventArgs> ItemClick
        {
            add => itemClick += value;
            remove => itemClick -= value;
        }

        /// <summary>
        /// ItemLongClick is never raised in this stub, because nothing invokes the private handler.
        /// On Android a long press on a row raises it.
        /// </summary>
        public event EventHandler<ItemLongClickEventArgs> ItemLongClick
        {
            add => itemLongClick += value;
            remove => itemLongClick -= value;
        }

        public event EventHandler<ItemSelectedEventArgs> ItemSelected
        {
            add => itemSelected += value;
            remove => itemSelected -= value;
        }

        public event EventHandler<NothingSelectedEventArgs> NothingSelected
        {
            add => nothingSelected += value;
            remove => nothingSelected -= value;
        }

        /// <summary>Raises ItemClick for the row; true when someone listens.</summary>
        public virtual bool PerformItemClick(View view, int position, long id)
        {
            if (itemClick == null)
                return false;
            itemClick(this, new ItemClickEventArgs(this, view, position, id));
            return true;
        }

        /// <summary>A touch on a row goes to the row; when the row does not take it, the up of the touch clicks the item.</summary>
        public override bool DispatchTouchEvent(MotionEvent e)
        {
            View row = null;
            var target = Host.TouchTarget;
            if (target != null)
            {
                for (View v = target; v != null; v = v.Parent as View)
                    if (v.Parent == this)
                        row = v;
            }
            else
                for (int i = ChildCount - 1; i >= 0 && row == null; i--)
                {
                    var c = GetChildAt(i);
                    float x = e.GetX() + ScrollX - c.Left, y = e.GetY() + ScrollY - c.Top;
                    if (x >= 0 && y >= 0 && x < c.Width && y < c.Height)
                        row = c;
                }
            if (row == null || !Enabled)
                return base.DispatchTouchEvent(e);
            if (DispatchToChild(row, e))
                return true;
            int position = IndexOfChild(row);
            if (e.Action == MotionEventActions.Up && RawAdapter is IListAdapter la && !la.IsEnabled(position))
                return true;
            if (e.Action == MotionEventActions.Up)
                PerformItemClick(row, position, GetItemIdAtPosition(position));
            return true;
        }

        /// <summary>An item was clicked.</summary>
        public class ItemClickEventArgs : EventArgs
        {
            public ItemClickEventArgs(AdapterView parent, View view, int position, long id)
            {
                Parent = parent;
                View = view;
                Position = position;
                Id = id;
            }

            public AdapterView Parent { get; }

            public View View { get; }

            public int Position { get; }

            public long Id { get; }
        }

        /// <summary>An item was long-clicked.</summary>
        public class ItemLongClickEventArgs : EventArgs
        {
            public ItemLongClickEventArgs(bool handled, AdapterView parent, View view, int position, long id)
            {
                Handled = handled;
                Parent = parent;
                View = view;
                Position = position;
                Id = id;
            }

            public bool Handled { get; set; }

            public AdapterView Parent { get; }

            public View View { get; }

            public int Position { get; }

            public long Id { get; }
        }

        /// <summary>An item became the selected one.</summary>
        public class ItemSelectedEventArgs : EventArgs
        {
            public ItemSelectedEventArgs(AdapterView parent, View view, int position, long id)
            {
                Parent = parent;
                View = view;
                Position = position;
                Id = id;
            }

            public AdapterView Parent { get; }

            public View View { get; }

            public int Position { get; }

            public long Id { get; }
        }

        /// <summary>The selection went away.</summary>
        public class NothingSelectedEventArgs : EventArgs
        {
            public NothingSelectedEventArgs(AdapterView parent)
            {
                Parent = parent;
            }

            public AdapterView Parent { get; }
        }
    }
}
