// Part of the stand-in for the Android platform API (no registry serves Mono.Android for .NET here).
using System;
using Android.Content;
using Android.Content.Res;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.OS;
using Android.Runtime;
using Android.StandIn;
using Android.Util;

namespace Android.Views
{
    /// <summary>
    /// A view: its place in the tree (Parent, Id, Tag), its state (visibility, enabled, focus, alpha, background,
    /// padding, layout params), its frame from the stand-in's layout pass, and the events the app listens to
    /// (Click, Touch, FocusChange, ScrollChange, KeyPress), raised by PerformClick, DispatchTouchEvent, focus changes.
    /// </summary>
    public class View : Java.Lang.Object
    {
        public const int NoId = -1;

        Context context;
        IViewParent parent;
        ViewStates visibility = ViewStates.Visible;
        bool enabled = true;
        ViewGroup.LayoutParams layoutParameters;
        ViewTreeObserver ownObserver;
        IOnTouchListener touchListener;
        IOnKeyListener keyListener;
        IOnClickListener clickListener;
        EventHandler click;
        EventHandler<LongClickEventArgs> longClick;
        EventHandler<TouchEventArgs> touch;
        internal bool focused;
        internal View focusedDescendant;
        internal bool layoutRequested = true;
        internal bool laidOut;
        int left, top, width, height;
        int scrollX, scrollY;

        public View(Context context)
        {
            this.context = context;
        }

        /// <summary>
        /// This and the next two constructors ignore the attribute set and styles in this stub, so
        /// no XML value (id, padding, background and the like) reaches the view, unlike Android,
        /// which reads them here.
        /// </summary>
        public View(Context context, IAttributeSet attrs) : this(context)
        {
        }

        public View(Context context, IAttributeSet attrs, int defStyleAttr) : this(context)
        {
        }

        public View(Context context, IAttributeSet attrs, int defStyleAttr, int defStyleRes) : this(context)
        {
        }

        protected View(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer)
        {
        }

        public Context Context => context;

        public Resources Resources => context?.Resources ?? Resources.System;

        // ---- tree ----

        public IViewParent Parent => parent;

        internal void SetParent(IViewParent value) => parent = value;

        /// <summary>The topmost ancestor (this view when it has no parent).</summary>
        public View RootView
        {
            get
            {
                View v = this;
                while (v.parent is View p)
                    v = p;
                return v;
            }
        }

        internal Window OwnerWindow => (RootView as Window.Decor)?.Owner;

        public bool IsAttachedToWindow => OwnerWindow?.IsAttached == true;

        public int Id { get; set; } = NoId;

        public Java.Lang.Object Tag { get; set; }

        public string ContentDescription { get; set; }

        public View FindViewById(int id) => id == NoId ? null : FindViewTraversal(id);

        public T FindViewById<T>(int id) where T : View => FindViewById(id) as T;

        internal virtual View FindViewTraversal(int id) => Id == id ? this : null;

        /// <summary>The first view in this subtree (depth first) whose Tag equals the given one (Java equals).</summary>
        public View FindViewWithTag(Java.Lang.Object tag) => tag == null ? null : FindViewWithTagTraversal(tag);

        internal virtual View FindViewWithTagTraversal(Java.Lang.Object tag) => tag.Equals(Tag) ? this : null;

        // ---- state ----

        public virtual ViewStates Visibility
        {
            get => visibility;
            set
            {
                if (visibility == value)
                    return;
                visibility = value;
                if (value != ViewStates.Visible && focused)
                    ClearFocus();
                RequestLayout();
            }
        }

        public bool IsShown
        {
            get
            {
                for (View v = this; v != null; v = v.parent as View)
                    if (v.visibility != ViewStates.Visible)
                        return false;
                return true;
            }
        }

        public virtual bool Enabled
        {
            get => enabled;
            set
            {
                enabled = value;
                Invalidate();
            }
        }

        public bool Focusable { get; set; }

        public bool FocusableInTouchMode { get; set; }

        public bool Clickable { get; set; }

        public bool LongClickable { get; set; }

        public bool Selected { get; set; }

        public bool Activated { get; set; }

        public float Alpha { get; set; } = 1f;

        public float Elevation { get; set; }

        public float Rotation { get; set; }

        /// <summary>
        /// Rotation, scale and translation are only stored in this stub: drawing, location and
        /// touch hit testing use the layout frame alone, whereas Android draws and hit-tests the
        /// transformed view.
        /// </summary>
        public float TranslationX { get; set; }

        public float TranslationY { get; set; }

        public float ScaleX { get; set; } = 1f;

        public float ScaleY { get; set; } = 1f;

        public bool SaveEnabled { get; set; } = true;

        public TextAlignment TextAlignment { get; set; } = TextAlignment.Gravity;

        public bool ClipToOutline { get; set; }

        public ScrollbarStyles ScrollBarStyle { get; set; }

        public bool VerticalScrollBarEnabled { get; set; } = true;

        public bool HorizontalScrollBarEnabled { get; set; } = true;

        public int MinimumWidth { get; set; }

        public int MinimumHeight { get; set; }

        public void SetMinimumWidth(int minWidth) => MinimumWidth = minWidth;

        public void SetMinimumHeight(int minHeight) => MinimumHeight = minHeight;

        public Drawable Background { get; set; }

        public virtual void SetBackgroundColor(Color color) => Background = new ColorDrawable(color);

        public void SetBackgroundResource(int resid) => Background = resid == 0 ? null : Resources.GetDrawable(resid, null);

        public void SetBackgroundDrawable(Drawable background) => Background = background;

        public int PaddingLeft { get; private set; }

        public int PaddingTop { get; private set; }

        public int PaddingRight { get; private set; }

        public int PaddingBottom { get; private set; }

        /// <summary>
        /// Start and end map straight to left and right in this stub; Android swaps them for a
        /// right-to-left layout direction.
        /// </summary>
        public int PaddingStart => PaddingLeft;

        public int PaddingEnd => PaddingRight;

        public virtual void SetPadding(int left, int top, int right, int bottom)
        {
            PaddingLeft = left;
            PaddingTop = top;
            PaddingRight = right;
            PaddingBottom = bottom;
            RequestLayout();
        }

        public void SetPaddingRelative(int start, int top, int end, int bottom) => SetPadding(start, top, end, bottom);

        public ViewGroup.LayoutParams LayoutParameters
        {
            get => layoutParameters;
            set
            {
                layoutParameters = value;
                RequestLayout();
            }
        }

        // ---- layout ----

        public int Left => left;

        public int Top => top;

        public int Right => left + width;

        public int Bottom => top + height;

        /// <summary>Width in pixels from the last layout pass (0 before the view was laid out).</summary>
        public int Width => width;

        /// <summary>Height in pixels from the last layout pass (0 before the view was laid out).</summary>
        public int Height => height;

        /// <summary>
        /// This stub has no separate measure pass, so the measured size is the last laid-out size;
        /// on Android it holds what measure() computed, which a parent's layout may then override.
        /// </summary>
        public int MeasuredWidth => width;

        public int MeasuredHeight => height;

        public int ScrollX => scrollX;

        public int ScrollY => scrollY;

        public bool IsLayoutRequested => layoutRequested;

        public bool IsLaidOut => laidOut;

        public virtual void RequestLayout()
        {
            layoutRequested = true;
            var window = OwnerWindow;
            if (window != null)
                window.ScheduleLayout();
            else
                (parent as View)?.MarkLayoutRequested();
        }

        void MarkLayoutRequested()
        {
            for (View v = this; v != null; v = v.parent as View)
                v.layoutRequested = true;
        }

        public void ForceLayout() => layoutRequested = true;

        bool drawQueued;

        /// <summary>Queues a draw pass, as the next frame does: a view that paints itself (overrides OnDraw) draws onto a bitmap of its size while shown.</summary>
        public void Invalidate()
        {
            // In this stub, views that do not override OnDraw are never redrawn, and the draw goes
            // to a bitmap that is disposed straight after, unlike Android, where the frame is
            // drawn into the window's surface.
            if (drawQueued || GetType().GetMethod(nameof(OnDraw), System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic, new[] { typeof(Canvas) })?.DeclaringType == typeof(View))
                return;
            drawQueued = true;
            MainThread.Post(() =>
            {
                drawQueued = false;
                if (!IsAttachedToWindow || !IsShown || width <= 0 || height <= 0)
                    return;
                using (var bitmap = Bitmap.CreateBitmap(width, height, Bitmap.Config.Argb8888))
                using (var canvas = new Canvas(bitmap))
                    Draw(canvas);
            }, this);
        }

        public void PostInvalidate() => Invalidate();

        public void Layout(int l, int t, int r, int b)
        {
            bool changed = l != left || t != top || r - l != width || b - t != height;
            int oldW = width, oldH = height;
            left = l;
            top = t;
            width = Math.Max(0, r - l);
            height = Math.Max(0, b - t);
            laidOut = true;
            layoutRequested = false;
            if (changed && (oldW != width || oldH != height))
            {
                OnSizeChanged(width, height, oldW, oldH);
                Invalidate();
            }
            OnLayout(changed, l, t, r, b);
        }

        protected virtual void OnSizeChanged(int w, int h, int oldw, int oldh)
        {
        }

        protected virtual void OnLayout(bool changed, int left, int top, int right, int bottom)
        {
        }

        /// <summary>The width the content wants (WrapContent) within the available width, padding included.</summary>
        internal virtual int MeasureContentWidth(int available) => Math.Max(MinimumWidth, PaddingLeft + PaddingRight);

        /// <summary>The height the content wants (WrapContent) for the given width, padding included.</summary>
        internal virtual int MeasureContentHeight(int width) => Math.Max(MinimumHeight, PaddingTop + PaddingBottom);

        public void ScrollTo(int x, int y)
        {
            if (x == scrollX && y == scrollY)
                return;
            int oldX = scrollX, oldY = scrollY;
            scrollX = x;
            scrollY = y;
            OnScrollChanged(x, y, oldX, oldY);
            scrollChange?.Invoke(this, new ScrollChangeEventArgs(x, y, oldX, oldY));
            ViewTreeObserver.DispatchOnScrollChanged();
        }

        public void ScrollBy(int x, int y) => ScrollTo(scrollX + x, scrollY + y);

        protected virtual void OnScrollChanged(int l, int t, int oldl, int oldt)
        {
        }

        public virtual bool CanScrollVertically(int direction) => false;

        public virtual bool CanScrollHorizontally(int direction) => false;

        public void BringToFront()
        {
            if (parent is ViewGroup g)
                g.MoveToFront(this);
        }

        /// <summary>
        /// This stub returns the full screen size; on Android the frame leaves out areas covered by
        /// system bars or the soft keyboard.
        /// </summary>
        public void GetWindowVisibleDisplayFrame(Rect outRect) => outRect.Set(0, 0, Host.ScreenWidthPixels, Host.ScreenHeightPixels);

        /// <summary>Position of the view's top-left corner in the window.</summary>
        public void GetLocationInWindow(int[] location)
        {
            int x = 0, y = 0;
            for (View v = this; v != null; v = v.parent as View)
            {
                x += v.left - (v == this ? 0 : v.scrollX);
                y += v.top - (v == this ? 0 : v.scrollY);
            }
            location[0] = x;
            location[1] = y;
        }

        /// <summary>
        /// This stub gives the same result as the window location; Android adds the window's own
        /// offset on the screen, which differs for dialogs or multi-window.
        /// </summary>
        public void GetLocationOnScreen(int[] location) => GetLocationInWindow(location);

        public bool GetGlobalVisibleRect(Rect r)
        {
            var loc = new int[2];
            GetLocationInWindow(loc);
            r.Set(loc[0], loc[1], loc[0] + width, loc[1] + height);
            // This stub does not clip the rect by ancestors, and the result ignores whether the
            // view lies inside them, unlike Android, which intersects with each parent and returns
            // false when nothing is left.
            return IsShown && width > 0 && height > 0;
        }

        public bool GetLocalVisibleRect(Rect r)
        {
            r.Set(0, 0, width, height);
            return IsShown && width > 0 && height > 0;
        }

        public void GetHitRect(Rect outRect) => outRect.Set(left, top, left + width, top + height);

        public void GetDrawingRect(Rect outRect) => outRect.Set(scrollX, scrollY, scrollX + width, scrollY + height);

        // ---- window ----

        public IBinder WindowToken => OwnerWindow?.Token;

        public IBinder ApplicationWindowToken => WindowToken;

        /// <summary>The window's observer once attached; before that, this tree's own (merged into the window's on attach).</summary>
        public ViewTreeObserver ViewTreeObserver
        {
            get
            {
                var root = RootView;
                return root.ownObserver ??= new ViewTreeObserver();
            }
        }

        internal ViewTreeObserver OwnObserver => ownObserver;

        protected virtual void OnAttachedToWindow()
        {
        }

        protected virtual void OnDetachedFromWindow()
        {
        }

        internal virtual void DispatchAttachedToWindow() => OnAttachedToWindow();

        internal virtual void DispatchDetachedFromWindow()
        {
            if (focused)
                ClearFocus();
            OnDetachedFromWindow();
        }

        public bool Post(Action action)
        {
            MainThread.Post(action, this);
            return true;
        }

        public bool PostDelayed(Action action, long delayMillis)
        {
            MainThread.PostDelayed(action, delayMillis, this);
            return true;
        }

        public bool RemoveCallbacks(Action action)
        {
            MainThread.RemoveCallbacks(this, action);
            return true;
        }

        // ---- focus ----

        public bool IsFocused => focused;

        /// <summary>True when this view or one below it has focus.</summary>
        public virtual bool HasFocus => focused;

        public virtual View FindFocus() => focused ? this : null;

        /// <summary>
        /// This stub checks only Focusable, enabled and shown; Android also refuses a view that is
        /// not FocusableInTouchMode while in touch mode, or one under an ancestor set to block
        /// descendants.
        /// </summary>
        public bool RequestFocus()
        {
            if (!Focusable || !enabled || !IsShown)
                return false;
            if (focused)
                return true;
            var root = RootView;
            var old = root.focusedDescendant;
            if (old != null && old != this)
                old.SetFocused(false);
            root.focusedDescendant = this;
            SetFocused(true);
            return true;
        }

        public bool RequestFocusFromTouch() => RequestFocus();

        public virtual void ClearFocus()
        {
            if (!focused)
                return;
            var root = RootView;
            if (root.focusedDescendant == this)
                root.focusedDescendant = null;
            SetFocused(false);
        }

        void SetFocused(bool value)
        {
            if (focused == value)
                return;
            focused = value;
            OnFocusChanged(value);
            focusChange?.Invoke(this, new FocusChangeEventArgs(true, value));
        }

        internal virtual void OnFocusChanged(bool gainFocus)
        {
        }

        // ---- input ----

        public event EventHandler Click
        {
            add
            {
                click += value;
                Clickable = true;
            }
            remove => click -= value;
        }

        public event EventHandler<LongClickEventArgs> LongClick
        {
            add
            {
                longClick += value;
                LongClickable = true;
            }
            remove => longClick -= value;
        }

        public event EventHandler<TouchEventArgs> Touch
        {
            add => touch += value;
            remove => touch -= value;
        }

        EventHandler<FocusChangeEventArgs> focusChange;

        public event EventHandler<FocusChangeEventArgs> FocusChange
        {
            add => focusChange += value;
            remove => focusChange -= value;
        }

        EventHandler<ScrollChangeEventArgs> scrollChange;

        public event EventHandler<ScrollChangeEventArgs> ScrollChange
        {
            add => scrollChange += value;
            remove => scrollChange -= value;
        }

        EventHandler<KeyEventArgs> keyPress;

        public event EventHandler<KeyEventArgs> KeyPress
        {
            add => keyPress += value;
            remove => keyPress -= value;
        }

        public void SetOnClickListener(IOnClickListener listener)
        {
            clickListener = listener;
            if (listener != null)
                Clickable = true;
        }

        public void SetOnTouchListener(IOnTouchListener listener) => touchListener = listener;

        public void SetOnKeyListener(IOnKeyListener listener) => keyListener = listener;

        /// <summary>Calls the click listeners (as Android does, whatever the enabled state). True when there was one.</summary>
        public virtual bool PerformClick()
        {
            bool handled = false;
            if (clickListener != null)
            {
                clickListener.OnClick(this);
                handled = true;
            }
            if (click != null)
            {
                click(this, EventArgs.Empty);
                handled = true;
            }
            return handled;
        }

        public virtual bool PerformLongClick()
        {
            if (longClick == null)
                return false;
            var args = new LongClickEventArgs(true);
            longClick(this, args);
            return args.Handled;
        }

        public virtual bool CallOnClick() => PerformClick();

        /// <summary>Touch listener, then Touch handlers, then OnTouchEvent.</summary>
        public virtual bool DispatchTouchEvent(MotionEvent e)
        {
            if (enabled && touchListener != null && touchListener.OnTouch(this, e))
                return true;
            if (enabled && touch != null)
            {
                var args = new TouchEventArgs(true, e);
                touch(this, args);
                if (args.Handled)
                    return true;
            }
            return OnTouchEvent(e);
        }

        /// <summary>A clickable, enabled view clicks on the up of a touch.</summary>
        public virtual bool OnTouchEvent(MotionEvent e)
        {
            if (!Clickable && !LongClickable && !(Focusable && FocusableInTouchMode))
                return false;
            if (enabled && e.Action == MotionEventActions.Up)
            {
                // as on Android: a touch that gives the view focus does not also click it
                bool focusTaken = Focusable && FocusableInTouchMode && !focused && RequestFocus();
                if (!focusTaken)
                    PerformClick();
            }
            return true;
        }

        /// <summary>Key listener, then KeyPress handlers, then OnKeyDown/OnKeyUp.</summary>
        public virtual bool DispatchKeyEvent(KeyEvent e)
        {
            if (enabled && keyListener != null && keyListener.OnKey(this, e.KeyCode, e))
                return true;
            if (enabled && keyPress != null)
            {
                var args = new KeyEventArgs(true, e.KeyCode, e);
                keyPress(this, args);
                if (args.Handled)
                    return true;
            }
            return e.Action == KeyEventActions.Down ? OnKeyDown(e.KeyCode, e) : OnKeyUp(e.KeyCode, e);
        }

        public virtual bool OnKeyDown(Keycode keyCode, KeyEvent e) => false;

        public virtual bool OnKeyUp(Keycode keyCode, KeyEvent e) => false;

        protected virtual void OnFinishInflate()
        {
        }

        internal void FinishInflate() => OnFinishInflate();

        protected virtual void OnDraw(Canvas canvas)
        {
        }

        public virtual void Draw(Canvas canvas)
        {
            Background?.Draw(canvas);
            OnDraw(canvas);
        }

        public override string ToString()
        {
            var name = AppResources.GetName("Id", Id);
            return GetType().Name + (name != null ? "{" + name + "}" : "");
        }

        // ---- nested types ----

        /// <summary>Click callback.</summary>
        public interface IOnClickListener : IJavaObject
        {
            void OnClick(View v);
        }

        /// <summary>Touch callback.</summary>
        public interface IOnTouchListener : IJavaObject
        {
            bool OnTouch(View v, MotionEvent e);
        }

        /// <summary>Key callback.</summary>
        public interface IOnKeyListener : IJavaObject
        {
            bool OnKey(View v, Keycode keyCode, KeyEvent e);
        }

        /// <summary>Touch event data; Handled defaults to true.</summary>
        public class TouchEventArgs : EventArgs
        {
            public TouchEventArgs(bool handled, MotionEvent e)
            {
                Handled = handled;
                Event = e;
            }

            public bool Handled { get; set; }

            public MotionEvent Event { get; }
        }

        /// <summary>Long-click event data.</summary>
        public class LongClickEventArgs : EventArgs
        {
            public LongClickEventArgs(bool handled)
            {
                Handled = handled;
            }

            public bool Handled { get; set; }
        }

        /// <summary>Focus change data.</summary>
        public class FocusChangeEventArgs : EventArgs
        {
            public FocusChangeEventArgs(bool handled, bool hasFocus)
            {
                Handled = handled;
                HasFocus = hasFocus;
            }

            public bool Handled { get; set; }

            public bool HasFocus { get; }
        }

        /// <summary>Scroll change data.</summary>
        public class ScrollChangeEventArgs : EventArgs
        {
            public ScrollChangeEventArgs(int scrollX, int scrollY, int oldScrollX, int oldScrollY)
            {
                ScrollX = scrollX;
                ScrollY = scrollY;
                OldScrollX = oldScrollX;
                OldScrollY = oldScrollY;
            }

            public int ScrollX { get; }

            public int ScrollY { get; }

            public int OldScrollX { get; }

            public int OldScrollY { get; }
        }

        /// <summary>Key event data; Handled defaults to true.</summary>
        public class KeyEventArgs : EventArgs
        {
            public KeyEventArgs(bool handled, Keycode keyCode, KeyEvent e)
            {
                Handled = handled;
                KeyCode = keyCode;
                Event = e;
            }

            public bool Handled { get; set; }

            public Keycode KeyCode { get; }

            public KeyEvent Event { get; }
        }
    }
}
