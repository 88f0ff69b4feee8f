/*
 * Builds a scrolling list on an Android ListView whose rows are VListItem trees created on demand.
 * VListView holds an IList model that sets the row count, and a factory that makes a VListItem for
 * a position. Each row it makes is cached by position, sized to the list's width minus the
 * scrollbar, and given an indexed UI path. ListViewAdapter feeds Android from those rows, groups
 * them into view types by ReuseKey, and detaches a row before binding it to a new or recycled
 * native view. ReloadData is queued, and only when it runs does it clear the cache, swap the model
 * and refresh the adapter.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Android.Graphics;
using Android.Views;
using Android.Widget;
using Synotec.Common.Utils;

namespace Synotec.Mobile.UI
{
    /// <summary>
    /// VListView class for an individual, implemented UI scrolling list. 
    /// </summary>
    public class VListView : VControl
    {
        /// <summary>
        /// When false, ToNative removes the native row divider and sets its height to 0; it is read
        /// only when the native view is created.
        /// </summary>
        internal bool ShowRowDivider = true;

        /// <summary>
        /// Only the model's Count is read by the list itself; row content comes from _getItemFn,
        /// and the model is also what the enumerator walks.
        /// </summary>
        IList _model;

        /// <summary>
        /// Width seen by the last SetNativeFrame call; it starts at 0, so the first frame never
        /// triggers a reload.
        /// </summary>
        float _calculatedWidth;

        /// <summary>
        /// Rows already built, keyed by position. The cache is cleared only when a ReloadData call
        /// runs, so a row is built once per position per model.
        /// </summary>
        Dictionary<int, VListItem> _cachedVListItems = new Dictionary<int, VListItem>();

        /// <summary>
        /// Factory supplied through Set; GetItem calls it without a null check for every position
        /// not yet cached.
        /// </summary>
        Func<int, VListItem> _getItemFn;

        /// <summary>
        /// Created on the first tap that has a handler, then reused so later taps share its
        /// throttling state.
        /// </summary>
        EventThrottler ItemTappedEventThrottler;

        /// <summary>
        /// The model starts as an empty list, so GetItemCount returns 0 until ReloadData supplies
        /// one.
        /// </summary>
        public VListView()
        {
            _BgColor = "#FFFFFF";

            _model = new List<VListItem>();
        }

        /// <summary>
        /// When ShowRowDivider is false, both Divider and DividerHeight are cleared so no separator
        /// line or gap is drawn.
        /// </summary>
        public override View ToNative()
        {
            var listview = new ListView(GetContext());
            if (!ShowRowDivider)
            {
                listview.Divider = null;
                listview.DividerHeight = 0;
            }

            Attach(listview);

            return listview;
        }

        /// <summary>
        /// A new ListViewAdapter is created on every attach, so a reused native ListView gets an
        /// adapter tied to this instance.
        /// </summary>
        public override void Attach(View element, bool isReuse = false)
        {
            base.Attach(element, isReuse);

            var lv = element as ListView;
            lv.Adapter = new ListViewAdapter(this);
            // Clicks are wired only if ItemTapped is already set at attach time; a handler
            // assigned later is wired by the next Attach.
            if (ItemTapped != null)
                lv.ItemClick += HandleItemClick;
        }

        void HandleItemClick(object sender, AdapterView.ItemClickEventArgs e)
        {
            OnItemTapped(e.Position);
        }

        /// <summary>
        /// The null-conditionals make this a no-op when there is no native ListView or its adapter
        /// is not a ListViewAdapter.
        /// </summary>
        void ReloadDataNative()
        {
            var lv = NativeView as ListView;
            (lv?.Adapter as ListViewAdapter)?.NotifyDataSetChanged();
        }

        /// <summary>
        /// Removing the handler also works when it was never added, which happens when ItemTapped
        /// was null during Attach.
        /// </summary>
        public override void OnDetachNative()
        {
            var lv = NativeView as ListView;
            if (lv != null)
                lv.ItemClick -= HandleItemClick;

            base.OnDetachNative();
        }

        /// <summary>
        /// The new model is not applied here; it is handed to InvokeNative under the name
        /// ReloadData when the queued call runs.
        /// </summary>
        public void ReloadData(IList newModel)
        {
            object[] parms = { newModel };
            QueueNativeCall(parms);
        }

        public override bool InvokeNative(object[] parameters, string methodName)
        {
            if (base.InvokeNative(parameters, methodName))
                return true;

            switch (methodName)
            {
                // The cache is cleared before the model is swapped and the adapter notified, so
                // rows the adapter asks for next are built from the new model.
                case nameof(ReloadData):
                    _cachedVListItems.Clear();

                    _model = parameters[0] as IList;
                    ReloadDataNative();

                    // Cleared so that the following UpdateUI pass treats properties as not yet all
                    // attached.
                    _hasAttachedAllProps = false;

                    UpdateUI(false);
                    return true;
            }

            return false;
        }

        /// <summary>
        /// The adapter calls this for every position, so after the first call a position costs only
        /// a dictionary lookup plus the width check below.
        /// </summary>
        public VListItem GetItem(int position)
        {
            VListItem result = null;

            // Cached rows are returned still attached to whatever view last showed them; callers
            // that bind them to another view detach them first.
            if (_cachedVListItems.ContainsKey(position))
            {
                result = _cachedVListItems[position];
            }
            else
            {
                result = _getItemFn(position);
                _cachedVListItems.Add(position, result);

                // Row width follows the list's current frame width. For example, a list 360 wide
                // with a 10-wide scrollbar gives rows 350 wide, and a list narrower than the
                // scrollbar gives 0.
                result.Flex.WidthFn = () => Math.Max(0, Flex.Frame[2] - VirtualUI.D.VerticalScrollBarWidth);

                result.Flex.Height = Single.NaN;

                result.UIPath = Synotec.Mobile.UI.UIPath.CreateIndexed<VListView>(this, position, result);

                result?.UpdatePath(this);
            }

            // Layout is recalculated only when the row's width no longer matches WidthFn. A row
            // already 350 wide in a 350-wide slot skips it, while a rotation to 600 would relayout
            // it.
            if (result.Flex.Frame[2] != result.Flex.WidthFn())
                result.CalcLayout(false, true);

            // If layout left Frame[3] as NaN, it is forced to 0 so callers always read a number.
            result.Flex.Frame[3] = float.IsNaN(result.Flex.Frame[3]) ? 0 : result.Flex.Frame[3];

            // The context is refreshed on every call, not only when the row is built, so cached
            // rows follow the current root layout.
            result.Context = RootLayout?.Context;

            return result;
        }

        /// <summary>
        /// Only cached rows can be found, matched with ==. A row never requested through GetItem,
        /// or dropped by a reload, gives -1.
        /// </summary>
        public int IndexOf(VListItem item)
        {
            foreach (var kv in _cachedVListItems.Where(kv => kv.Value == item))
            {
                return kv.Key;
            }

            return -1;
        }

        /// <summary>
        /// A change of width after the first nonzero frame makes the adapter redraw, so GetItem
        /// relays out rows to the new width.
        /// </summary>
        public override void SetNativeFrame()
        {
            base.SetNativeFrame();

            if (_calculatedWidth > 0 && _calculatedWidth != Flex.Frame[2])
                ReloadDataNative();
            _calculatedWidth = Flex.Frame[2];
        }

        #region Declarations

        /// <summary>
        /// [Event] ItemTapped event.
        /// </summary>
        /// <remarks>
        /// Delegate takes a VListView plus a position (in the form of an Int32), and returns void.
        /// </remarks>
        public Action<VListView, Int32> ItemTapped { get; set; }

        /// <summary>
        /// Taps with no handler are dropped before the throttler is created. Taps the throttler
        /// rejects are neither recorded nor delivered.
        /// </summary>
        public void OnItemTapped(int position)
        {
            if (ItemTapped == null)
                return;

            if (ItemTappedEventThrottler == null)
                ItemTappedEventThrottler = new EventThrottler();

            if (!ItemTappedEventThrottler.TryEnter(500))
                return;

            // The label recorded is the first non-null text among TitleLeft, TitleRight, SubLeft
            // and SubRight. An empty string still counts as non-null and stops the search.
            this.RecordUIEvent(position, () =>
            {
                var item = GetItem(position);
                return item.TitleLeft.Text ?? item.TitleRight.Text ?? item.SubLeft.Text ?? item.SubRight.Text;
            });

            // The handler runs through ScheduleInput, not inside the native click callback.
            ScheduleInput(() =>
            {
                ItemTapped(this, position);
            });

        }

        /// <summary>
        /// A null model counts as 0 rows.
        /// </summary>
        public int GetItemCount()
        {
            return _model?.Count ?? 0;
        }

        /// <summary>
        /// Lets foreach run over the list directly. Each row comes from GetItem, so it is built and
        /// cached if needed, and its path is updated to this list.
        /// </summary>
        public VListViewEnumerator GetEnumerator()
        {
            return new VListViewEnumerator(
                _model,
                idx =>
                {
                    var item = GetItem(idx);
                    item?.UpdatePath(this);
                    return item;
                });
        }

        #endregion

        /// <summary>
        /// A null argument keeps the current value, so Set can change one member without clearing
        /// the others.
        /// </summary>
        public void Set(Func<int, VListItem> getItemFn = null, Action<VListView, int> itemTapped = null, Func<VVisualElement, bool> visibleFn = null)
        {
            _getItemFn = getItemFn ?? _getItemFn;
            ItemTapped = itemTapped ?? ItemTapped;
            VisibleFn = visibleFn ?? VisibleFn;
        }

        /// <summary>
        /// VListView class for an individual, implemented UI scrolling list's enumerated object.
        /// </summary>
        public class VListViewEnumerator : IEnumerator<VListItem>
        {
            Func<int, VListItem> _getItemFn;

            /// <summary>
            /// The model's own enumerator supplies the row count and the end of the walk; the items
            /// it returns are never read.
            /// </summary>
            IEnumerator _modelEnumerator;

            static int count;

            /// <summary>
            /// The model must not be null here, because GetEnumerator is called on it directly.
            /// </summary>
            public VListViewEnumerator(IList model, Func<int, VListItem> getItemFn)
            {
                count++;
                _getItemFn = getItemFn;
                _modelEnumerator = model.GetEnumerator();
                CurrentIndex = -1;
            }

            public int CurrentIndex { get; private set; }

            /// <summary>
            /// CurrentIndex rises in step with the model enumerator. A model changed during the
            /// walk ends it with false instead of throwing.
            /// </summary>
            public bool MoveNext()
            {
                try
                {
                    if (_modelEnumerator.MoveNext())
                    {
                        CurrentIndex++;
                        return true;
                    }
                }
                catch (System.InvalidOperationException)
                {
                    // Model may have been modified during enumeration
                }
                return false;
            }

            public void Reset()
            {
                _modelEnumerator.Reset();
                CurrentIndex = -1;
            }

            /// <summary>
            /// Current element.
            /// </summary>
            public VListItem Current
            {
                get
                {
                    // Each read calls the factory again. Through VListView.GetEnumerator that
                    // returns the cached row, so rows are not rebuilt.
                    return _getItemFn(CurrentIndex);
                }
            }

            object IEnumerator.Current
            {
                get { return Current; }
            }

            /// <summary>
            /// Drops both references, so the enumerator cannot be used after Dispose.
            /// </summary>
            public void Dispose()
            {
                _getItemFn = null;
                _modelEnumerator = null;
            }
        }

    }

    /// <summary>
    /// Android adapter that serves a VListView's rows by position, reading the count and items from
    /// the list itself.
    /// </summary>
    public class ListViewAdapter : BaseAdapter<VListItem>
    {
        protected Context _context;
        protected VListView _vListView;

        /// <summary>
        /// Android requires GetItemViewType to stay below ViewTypeCount, so keys beyond this count
        /// are reported as ignored view types and their views are not recycled.
        /// </summary>
        const int MAX_REUSEKEY_TYPES = 10;
        protected List<string> _itemKeys = new List<string>(MAX_REUSEKEY_TYPES);


        public ListViewAdapter(VListView lv)
        {
            _vListView = lv;
        }

        /// <summary>
        /// Read from the list each time, so a new model shows up as soon as the adapter is
        /// notified.
        /// </summary>
        public override int Count
        {
            get { return _vListView.GetItemCount(); }
        }

        public override int ViewTypeCount
        {
            get { return MAX_REUSEKEY_TYPES; }
        }

        public override VListItem this[int position]
        {
            get { return _vListView.GetItem(position); }
        }

        /// <summary>
        /// The ID is the row object's hash code widened to long, so it changes whenever a reload
        /// builds a new row for the position.
        /// </summary>
        public override long GetItemId(int position)
        {
            return this[position].GetHashCode();
        }

        /// <summary>
        /// ReuseKeys get view type numbers in the order first seen. With ten keys already known, an
        /// eleventh gets index 10 and is reported as ItemViewTypeIgnore.
        /// </summary>
        public override int GetItemViewType(int position)
        {
            var listItem = _vListView.GetItem(position);
            if (!_itemKeys.Contains(listItem.ReuseKey))
                _itemKeys.Add(listItem.ReuseKey);
            var index = _itemKeys.IndexOf(listItem.ReuseKey);
            return index < MAX_REUSEKEY_TYPES ? index : AdapterView.ItemViewTypeIgnore;
        }

        /// <summary>
        /// The row is detached first because a cached row may still be bound to another native
        /// view. It then either makes a new native view or rebinds the recycled one as a reuse.
        /// </summary>
        public override View GetView(int position, View convertView, Android.Views.ViewGroup parent)
        {
            VListItem item = _vListView.GetItem(position);
            item.Detach();

            if (convertView == null)
                convertView = item.ToNative();
            else
                item.Attach(convertView, true);

            return convertView;
        }

        /// <summary>
        /// References to the list and context are dropped before base disposal.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            _vListView = null;
            _context = null;
            base.Dispose(disposing);
        }
    }


    /// <summary>
    /// VListItem class for an individual, implemented UI Stacking list item. 
    /// </summary>
    public class VListItem : VRootLayout
    {
        #region Native

        public override View ToNative()
        {
            var view = new SyneLix.UI.ListViewItem(GetContext());
            Attach(view);
            return view;
        }

        /// <summary>
        /// Rows opt out of batching native calls.
        /// </summary>
        protected override bool BatchNativeCalls
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Two rows share a key, and so a view type, exactly when they exclude the same parts.
        /// Excluding Thumb and SubRight gives "VListItemThumbSubRight", and excluding nothing gives
        /// "VListItem".
        /// </summary>
        public virtual string ReuseKey
        {
            get
            {
                var result = $"{nameof(VListItem)}" +
                    $"{(Thumb.Excluded ? nameof(Thumb) : string.Empty)}" +
                    $"{(ThumbBox.Excluded ? nameof(ThumbBox) : string.Empty)}" +
                    $"{(TitleLeft.Excluded ? nameof(TitleLeft) : string.Empty)}" +
                    $"{(TitleRight.Excluded ? nameof(TitleRight) : string.Empty)}" +
                    $"{(SubLeft.Excluded ? nameof(SubLeft) : string.Empty)}" +
                    $"{(SubRight.Excluded ? nameof(SubRight) : string.Empty)}" +
                    $"{(ThumbRight.Excluded ? nameof(ThumbRight) : string.Empty)}";
                return result;
            }
        }
        #endregion

        /// <summary>
        /// Constructor.
        /// </summary>
        public VListItem()
        {
            // The row tree is one Container holding Thumb, ThumbBox, a wrapping TitleContainer
            // with two rows of half-width labels, and ThumbRight. The accessor properties find
            // these children by the names set here.
            Add(new VLayout
            {
                Name = nameof(Container),
                Flex =
                {
                    Margin = 10.All(),
                    Width = 1
                },
                Children =
                 {
                    new VImage
                     {
                         Name = nameof(Thumb),
                         Flex =
                         {
                             Margin = (0, 10, 0, 0).Right(),
                             MaxHeight = VirtualUI.S.ThumbSize,
                             Width = VirtualUI.S.ThumbSize,
                         }
                     },
                    new VLabel
                     {
                         Name = nameof(ThumbBox),
                         TextAlign = Align.Middle,
                         Flex =
                         {
                             Margin = (0, 10, 0, 0).Right(),
                             Height = AppConfig.Styles.IconSize,
                             Width = AppConfig.Styles.IconSize,
                             AlignSelf = FlexAlign.Start,
                         }
                     },
                    new VLayout // TitleContainer
                    {
                        Name = nameof(TitleContainer),
                        Flex =
                        {
                            Wrap = FlexWrap.Wrap,
                            Grow = 1,
                            AlignContent = FlexAlign.Start
                        },
                        Children = {
                            new VLabel
                            {
                                // TitleLeft and TitleRight fill the first wrapped line and SubLeft
                                // and SubRight the second, since each pair's widths add up to 1.
                                Name = nameof(TitleLeft),
                                Flex =
                                {
                                    Width = 0.5f
                                }
                            },
                            new VLabel
                            {
                                Name = nameof(TitleRight),
                                TextAlign = Align.Right,
                                Flex =
                                {
                                    Width = 0.5f
                                }
                            },
                            new VLabel
                            {
                                Name = nameof(SubLeft),
                                Flex =
                                {
                                    Width = 0.5f,
                                    Margin = (4, 0, 0, 0).Top()
                                }
                            },
                            new VLabel
                            {
                                Name = nameof(SubRight),
                                TextAlign = Align.Right,
                                Flex =
                                {
                                    Width = 0.5f,
                                    Margin = (4, 0, 0, 0).Top(),
                                }
                            },
                        }
                    },
                    new VImage
                     {
                         Name = nameof(ThumbRight),
                         Size = 24,
                         Flex =
                         {
                             AlignSelf = FlexAlign.Center
                         }
                     },
                }
            });
        }

        /// <summary>
        /// Calls CalcAndApplyLayout on this row.
        /// </summary>
        public void RequestLayout()
        {
            CalcAndApplyLayout();
        }

        /// <summary>
        /// Excludes each part with no content; ReuseKey depends on these flags, so this must run
        /// before the row's view type is read.
        /// </summary>
        public void ResolveExcludeds()
        {
            #region Container

            #region Thumb
            // An image part counts as empty only when Icon, Path and Url all have no value.
            Thumb.Excluded = !Thumb.Icon.HasValue()
                && !Thumb.Path.HasValue()
                && !Thumb.Url.HasValue();
            #endregion

            #region ThumbBox
            ThumbBox.Excluded = !ThumbBox.Text.HasValue();
            #endregion

            #region TitleContainer

            #region TitleLeft
            TitleLeft.Excluded = !TitleLeft.Text.HasValue();
            #endregion

            #region TitleRight
            TitleRight.Excluded = !TitleRight.Text.HasValue();
            #endregion

            // When one title label is excluded, the other takes the full width. If TitleRight has
            // no text, TitleLeft becomes 1 instead of 0.5.
            TitleLeft.Flex.Width = TitleRight.Excluded ? 1 : 0.5f;
            TitleRight.Flex.Width = TitleLeft.Excluded ? 1 : 0.5f;


            #region SubLeft
            SubLeft.Excluded = !SubLeft.Text.HasValue();
            #endregion

            #region SubRight
            SubRight.Excluded = !SubRight.Text.HasValue();
            #endregion

            // The same rule as for the titles: a lone subtitle spans the full line.
            SubLeft.Flex.Width = SubRight.Excluded ? 1 : 0.5f;
            SubRight.Flex.Width = SubLeft.Excluded ? 1 : 0.5f;

            #endregion

            #region ThumbRight
            ThumbRight.Excluded = !ThumbRight.Icon.HasValue()
                && !ThumbRight.Path.HasValue()
                && !ThumbRight.Url.HasValue();
            #endregion


            #endregion
        }

        #region Declarations

        /// <summary>
        /// Each accessor searches the tree by name on every access instead of caching the child.
        /// </summary>
        public VLayout Container { get { return this.Find<VLayout>(nameof(Container)); } }

        public VLayout TitleContainer { get { return this.Find<VLayout>(nameof(TitleContainer)); } }

        public VLabel TitleLeft { get { return this.Find<VLabel>(nameof(TitleLeft)); } }

        public VLabel TitleRight { get { return this.Find<VLabel>(nameof(TitleRight)); } }

        public VLabel SubLeft { get { return this.Find<VLabel>(nameof(SubLeft)); } }

        public VLabel SubRight { get { return this.Find<VLabel>(nameof(SubRight)); } }

        public VImage Thumb { get { return this.Find<VImage>(nameof(Thumb)); } }

        public VLabel ThumbBox { get { return this.Find<VLabel>(nameof(ThumbBox)); } }

        public VImage ThumbRight { get { return this.Find<VImage>(nameof(ThumbRight)); } }

        #endregion

    }
}
