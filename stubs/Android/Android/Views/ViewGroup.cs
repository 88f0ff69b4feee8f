// Part of the stand-in for the Android platform API (no registry serves Mono.Android for .NET here).
using System;
using System.Collections.Generic;
using Android.Content;
using Android.Graphics;
using Android.Runtime;
using Android.Util;

namespace Android.Views
{
    /// <summary>
    /// A view with an ordered list of children. The default layout places each child at its margins (left/top) inside
    /// the padding, sized by its layout params (pixels, MatchParent, or WrapContent measured from its content).
    /// </summary>
    public abstract partial class ViewGroup : View, IViewParent
    {
        readonly List<View> children = new List<View>();

        protected ViewGroup(Context context) : base(context)
        {
        }

        protected ViewGroup(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }

        protected ViewGroup(Context context, IAttributeSet attrs, int defStyleAttr) : base(context, attrs, defStyleAttr)
        {
        }

        protected ViewGroup(Context context, IAttributeSet attrs, int defStyleAttr, int defStyleRes) : base(context, attrs, defStyleAttr, defStyleRes)
        {
        }

        protected ViewGroup(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer)
        {
        }

        public int ChildCount => children.Count;

        public View GetChildAt(int index) => index >= 0 && index < children.Count ? children[index] : null;

        public int IndexOfChild(View child) => children.IndexOf(child);

        /// <summary>
        /// This stub only stores this value: no focus or add path reads it, while on Android
        /// BlockDescendants keeps children from taking focus.
        /// </summary>
        public DescendantFocusability DescendantFocusability { get; set; } = DescendantFocusability.BeforeDescendants;

        public bool ClipChildren { get; set; } = true;

        public bool ClipToPadding { get; set; } = true;

        public void AddView(View child) => AddView(child, -1);

        public void AddView(View child, int index)
        {
            if (child == null)
                throw new ArgumentNullException(nameof(child));
            var lp = child.LayoutParameters;
            if (lp == null)
                lp = GenerateDefaultLayoutParams() ?? throw new ArgumentException("generateDefaultLayoutParams() cannot return null");
            AddView(child, index, lp);
        }

        public void AddView(View child, LayoutParams @params) => AddView(child, -1, @params);

        public void AddView(View child, int width, int height)
        {
            var lp = GenerateDefaultLayoutParams();
            lp.Width = width;
            lp.Height = height;
            AddView(child, -1, lp);
        }

        /// <summary>Adds the child at the index (-1: at the end). A view that already has a parent is refused, as on Android.</summary>
        public virtual void AddView(View child, int index, LayoutParams @params)
        {
            if (child == null)
                throw new ArgumentNullException(nameof(child));
            if (child.Parent != null)
                throw new Java.Lang.IllegalStateException("The specified child already has a parent. You must call removeView() on the child's parent first.");
            if (child == this)
                throw new ArgumentException("Cannot add a view to itself");
            if (!CheckLayoutParams(@params))
                @params = GenerateLayoutParams(@params);
            child.LayoutParameters = @params;
            if (index < 0 || index > children.Count)
                children.Add(child);
            else
                children.Insert(index, child);
            child.SetParent(this);
            child.OwnObserver?.MergeInto(ViewTreeObserver);
            if (child.focusedDescendant != null)
            {
                var f = child.focusedDescendant;
                child.focusedDescendant = null;
                var root = RootView;
                if (root.focusedDescendant != null && root.focusedDescendant != f)
                    root.focusedDescendant.ClearFocus();
                root.focusedDescendant = f;
            }
            else if (child.focused)
                RootView.focusedDescendant = child;
            if (IsAttachedToWindow)
                child.DispatchAttachedToWindow();
            OnViewAdded(child);
            RequestLayout();
        }

        public virtual void RemoveView(View view)
        {
            int index = children.IndexOf(view);
            if (index >= 0)
                RemoveViewAt(index);
        }

        public virtual void RemoveViewAt(int index)
        {
            var child = children[index];
            bool attached = IsAttachedToWindow;
            var focusedInChild = child.FindFocus();
            var root = RootView;
            if (focusedInChild != null && root.focusedDescendant == focusedInChild)
                root.focusedDescendant = null;
            children.RemoveAt(index);
            child.SetParent(null);
            if (focusedInChild != null)
                child.focusedDescendant = focusedInChild == child ? null : focusedInChild;
            if (attached)
                child.DispatchDetachedFromWindow();
            OnViewRemoved(child);
            RequestLayout();
        }

        public void RemoveViews(int start, int count)
        {
            for (int i = start + count - 1; i >= start; i--)
                RemoveViewAt(i);
        }

        public virtual void RemoveAllViews()
        {
            for (int i = children.Count - 1; i >= 0; i--)
                RemoveViewAt(i);
        }

        /// <summary>
        /// In this stub this variant requests a layout like RemoveAllViews, unlike Android, where
        /// it skips the layout request.
        /// </summary>
        public void RemoveAllViewsInLayout() => RemoveAllViews();

        internal void MoveToFront(View child)
        {
            if (children.Remove(child))
                children.Add(child);
            RequestLayout();
        }

        public virtual void OnViewAdded(View child)
        {
        }

        public virtual void OnViewRemoved(View child)
        {
        }

        internal LayoutParams ConvertLayoutParams(LayoutParams p) => CheckLayoutParams(p) ? p : GenerateLayoutParams(p);

        protected virtual LayoutParams GenerateDefaultLayoutParams() => new LayoutParams(LayoutParams.WrapContent, LayoutParams.WrapContent);

        protected virtual bool CheckLayoutParams(LayoutParams p) => p != null;

        protected virtual LayoutParams GenerateLayoutParams(LayoutParams p) => p;

        /// <summary>
        /// This stub only passes the request up the parent chain; no group intercepts touches or
        /// keeps the flag, unlike Android, where it stops ancestors' OnInterceptTouchEvent for the
        /// rest of the gesture.
        /// </summary>
        public void RequestDisallowInterceptTouchEvent(bool disallowIntercept)
        {
            (Parent as IViewParent)?.RequestDisallowInterceptTouchEvent(disallowIntercept);
        }

        /// <summary>
        /// In this stub a view that is not a descendant is offset by all its ancestors' positions
        /// without complaint, unlike Android, which throws IllegalArgumentException.
        /// </summary>
        public void OffsetDescendantRectToMyCoords(View descendant, Rect rect)
        {
            for (View v = descendant; v != null && v != this; v = v.Parent as View)
            {
                rect.Offset(v.Left, v.Top);
                if (v.Parent is View p && p != this)
                    rect.Offset(-p.ScrollX, -p.ScrollY);
            }
        }

        internal override View FindViewTraversal(int id)
        {
            if (Id == id)
                return this;
            foreach (var c in children)
            {
                var found = c.FindViewTraversal(id);
                if (found != null)
                    return found;
            }
            return null;
        }

        internal override View FindViewWithTagTraversal(Java.Lang.Object tag)
        {
            if (tag.Equals(Tag))
                return this;
            foreach (var c in children)
            {
                var found = c.FindViewWithTagTraversal(tag);
                if (found != null)
                    return found;
            }
            return null;
        }

        public override bool HasFocus => FindFocus() != null;

        public override View FindFocus()
        {
            if (IsFocused)
                return this;
            foreach (var c in children)
            {
                var f = c.FindFocus();
                if (f != null)
                    return f;
            }
            return null;
        }

        public override void ClearFocus()
        {
            if (IsFocused)
                base.ClearFocus();
            else
                FindFocus()?.ClearFocus();
        }

        internal override void DispatchAttachedToWindow()
        {
            base.DispatchAttachedToWindow();
            foreach (var c in children.ToArray())
                c.DispatchAttachedToWindow();
        }

        internal override void DispatchDetachedFromWindow()
        {
            foreach (var c in children.ToArray())
                c.DispatchDetachedFromWindow();
            base.DispatchDetachedFromWindow();
        }

        /// <summary>Hands the touch to the topmost visible child under it (coordinates made relative), else handles it itself.</summary>
        public override bool DispatchTouchEvent(MotionEvent e)
        {
            // In this stub each event is hit-tested anew with no interception step; Android sends
            // the rest of a gesture to the child that took the down, and lets the group intercept
            // first.
            var routed = RouteTouch(e);
            if (routed.HasValue)
                return routed.Value || base.DispatchTouchEvent(e);
            for (int i = children.Count - 1; i >= 0; i--)
            {
                var c = children[i];
                if (c.Visibility != ViewStates.Visible)
                    continue;
                float x = e.GetX() + ScrollX - c.Left, y = e.GetY() + ScrollY - c.Top;
                if (x < 0 || y < 0 || x >= c.Width || y >= c.Height)
                    continue;
                if (DispatchToChild(c, e))
                    return true;
            }
            return base.DispatchTouchEvent(e);
        }

        internal bool DispatchToChild(View c, MotionEvent e)
        {
            var local = MotionEvent.ObtainNoHistory(e);
            local.SetLocation(e.GetX() + ScrollX - c.Left, e.GetY() + ScrollY - c.Top);
            return c.DispatchTouchEvent(local);
        }

        /// <summary>
        /// During Android.StandIn.Host.Tap the touch goes down the ancestor path of the tapped view whatever the geometry:
        /// returns the child's answer, or null when no tap is routed through this group.
        /// </summary>
        internal bool? RouteTouch(MotionEvent e)
        {
            var target = Android.StandIn.Host.TouchTarget;
            if (target == null)
                return null;
            for (View v = target; v != null; v = v.Parent as View)
                if (v.Parent == this)
                    return v.Visibility == ViewStates.Visible && DispatchToChild(v, e);
            return null;
        }

        // ---- layout ----

        internal int ChildWidth(View c, int available)
        {
            var lp = c.LayoutParameters;
            var m = lp as MarginLayoutParams;
            int space = Math.Max(0, available - (m?.LeftMargin ?? 0) - (m?.RightMargin ?? 0));
            if (lp == null || lp.Width == LayoutParams.WrapContent)
                return Math.Min(space, c.MeasureContentWidth(space));
            return lp.Width == LayoutParams.MatchParent ? space : lp.Width;
        }

        internal int ChildHeight(View c, int width, int available)
        {
            var lp = c.LayoutParameters;
            var m = lp as MarginLayoutParams;
            int space = Math.Max(0, available - (m?.TopMargin ?? 0) - (m?.BottomMargin ?? 0));
            if (lp == null || lp.Height == LayoutParams.WrapContent)
                return c.MeasureContentHeight(width);
            return lp.Height == LayoutParams.MatchParent ? space : lp.Height;
        }

        internal IEnumerable<View> LaidOutChildren
        {
            get
            {
                foreach (var c in children)
                    if (c.Visibility != ViewStates.Gone)
                        yield return c;
            }
        }

        internal override int MeasureContentWidth(int available)
        {
            int inner = Math.Max(0, available - PaddingLeft - PaddingRight), w = 0;
            foreach (var c in LaidOutChildren)
            {
                var m = c.LayoutParameters as MarginLayoutParams;
                int cw = c.LayoutParameters?.Width == LayoutParams.MatchParent ? 0 : ChildWidth(c, inner);
                w = Math.Max(w, cw + (m?.LeftMargin ?? 0) + (m?.RightMargin ?? 0));
            }
            return Math.Max(MinimumWidth, w + PaddingLeft + PaddingRight);
        }

        internal override int MeasureContentHeight(int width)
        {
            int inner = Math.Max(0, width - PaddingLeft - PaddingRight), h = 0;
            foreach (var c in LaidOutChildren)
            {
                var m = c.LayoutParameters as MarginLayoutParams;
                int ch = c.LayoutParameters?.Height == LayoutParams.MatchParent ? 0 : ChildHeight(c, ChildWidth(c, inner), 0);
                h = Math.Max(h, ch + (m?.TopMargin ?? 0) + (m?.BottomMargin ?? 0));
            }
            return Math.Max(MinimumHeight, h + PaddingTop + PaddingBottom);
        }

        /// <summary>Places the children (frame layout: each at its left/top margins, honouring FrameLayout gravity).</summary>
        protected override void OnLayout(bool changed, int l, int t, int r, int b)
        {
            // Android leaves OnLayout abstract for ViewGroup and measures in a separate onMeasure
            // pass; in this stub any group that does not override it gets this placement, with
            // sizes worked out on the spot.
            int innerW = Math.Max(0, Width - PaddingLeft - PaddingRight);
            int innerH = Math.Max(0, Height - PaddingTop - PaddingBottom);
            foreach (var c in LaidOutChildren)
            {
                var m = c.LayoutParameters as MarginLayoutParams;
                int w = ChildWidth(c, innerW);
                int h = ChildHeight(c, w, innerH);
                int x = PaddingLeft + (m?.LeftMargin ?? 0);
                int y = PaddingTop + (m?.TopMargin ?? 0);
                var gravity = ChildGravity(c);
                if (gravity != GravityFlags.NoGravity)
                {
                    var hg = gravity & GravityFlags.HorizontalGravityMask;
                    var vg = gravity & GravityFlags.VerticalGravityMask;
                    // In this stub End counts as Right without regard to layout direction, unlike
                    // FrameLayout on Android, which resolves Start and End against it.
                    if (hg == GravityFlags.CenterHorizontal)
                        x = PaddingLeft + (innerW - w) / 2 + (m?.LeftMargin ?? 0) - (m?.RightMargin ?? 0);
                    else if (hg == GravityFlags.Right || hg == GravityFlags.End)
                        x = PaddingLeft + innerW - w - (m?.RightMargin ?? 0);
                    if (vg == GravityFlags.CenterVertical)
                        y = PaddingTop + (innerH - h) / 2 + (m?.TopMargin ?? 0) - (m?.BottomMargin ?? 0);
                    else if (vg == GravityFlags.Bottom)
                        y = PaddingTop + innerH - h - (m?.BottomMargin ?? 0);
                }
                c.Layout(x, y, x + w, y + h);
            }
        }

        internal virtual GravityFlags ChildGravity(View child) => GravityFlags.NoGravity;
    }
}
