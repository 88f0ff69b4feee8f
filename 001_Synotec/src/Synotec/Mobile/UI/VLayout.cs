/*
 * Mirrors a list of child elements into a native Android ViewGroup and keeps the two in step.
 * Children live in a VVisualElementCollection created on first access. UpdateUI asks the
 * collection whether it has changed. If it has, UpdateUI refreshes UI paths and rebuilds the
 * native children, immediately or through the Batcher. If not, it forwards UpdateUI to each
 * non-excluded child. A rebuild removes every native child, re-creates or refreshes and re-adds
 * each non-excluded child in order, then clears the change flag. Implementing IEnumerable
 * alongside Add lets layouts be filled with collection initializers, and Find looks up descendants
 * by name.
 */
using System.Linq;
using System.Collections.Generic;
using Android.Widget;
using Android.Content;
using Android.Views;
using Android.Runtime;
using Android.Graphics.Drawables;
using Android.Graphics;
using SyneLix.UI;
using SyneLix.Utils;
using System.Collections;
using Synotec.Common.Utils;
using Android.OS;
using System.Runtime.CompilerServices;
using Android.Util;
using System;

namespace Synotec.Mobile.UI
{
    public class VLayout : VVisualElement, IFlexContainer, IFlexItem, IEnumerable
    {
        private System.Nullable<float>[] _cachedSize;
        protected VVisualElementCollection _children;

        public override View ToNative()
        {
            // The FrameLayout clips to its outline, so children are trimmed to the layout's
            // background shape, such as rounded corners.
            var view = new FrameLayout(this.GetContext());

            view.ClipToOutline = true;

            // Attach triggers UpdateUI, which builds and adds the native children.
            Attach(view);

            return view;
        }

        public override void Attach(View element, bool isReuse = false)
        {
            base.Attach(element, isReuse);
            this.UpdateUI();
        }

        protected virtual void AddNative(VVisualElement child)
        {

            var childNative = child.NativeView;
            // An Android view can have only one parent, so the child is detached from any previous
            // parent before being added here.
            if (childNative.Parent != null)
            {
                (childNative.Parent as ViewGroup)?.RemoveView(childNative);
            }

            (this.NativeView as ViewGroup)?.AddView(childNative);
        }

        /// <summary>
        /// This is virtual so subclasses can hold native children differently; here every native
        /// child is removed.
        /// </summary>
        protected virtual void RemoveNative()
        {
            (this.NativeView as ViewGroup)?.RemoveAllViews();
        }

        public VLayout()
        {
        }

        public VLayout(string name) : this()
        {
            this.Name = name;
        }

        public VLayout Set(
            string bgColor = null, string borderColor = null, int? borderWidth = null, Synotec.Mobile.UI.CornerRadius corners = null, bool? visible = null, Func<VVisualElement, bool> visibleFn = null, Visibility? visibility = null, Func<VVisualElement, string> bgColorFn = null, bool? forceDisableScrollbar = false
            )
        {
            // Each argument left null keeps the current backing value, so only the properties
            // passed are changed.
            this.BgColor = bgColor ?? this._BgColor;
            this.BorderColor = borderColor ?? this._BorderColor;
            this.BorderWidth = borderWidth ?? this._BorderWidth;
            this.CornerRadius = corners ?? this._CornerRadius;
            this.Visibility = visible != null ? visible.Value.ToVisibility() : this._Visibility;
            this.Visibility = visibility ?? this._Visibility;
            this.VisibleFn = visibleFn ?? this.VisibleFn;
            this.BgColorFn = bgColorFn ?? this.BgColorFn;
            this.HideScrollbar = forceDisableScrollbar ?? this.HideScrollbar;
            // Returns the layout so calls can be chained.
            return this;
        }

        public bool ForceLayout { get; set; }

        /// <summary>
        /// A two-slot array created on first read; both slots stay null until something stores a
        /// size.
        /// </summary>
        public System.Nullable<float>[] CachedSize => this._cachedSize ?? (this._cachedSize = new System.Nullable<float>[2]);
        public int Count => this.Children.Count;

        public VVisualElementCollection Children => this._children ?? (this._children = new VVisualElementCollection(this));

        public List<T> ChildrenOfTypeRecurse<T>() where T : VVisualElement
        {
            var list = this.Children.OfType<T>().ToList();
            // Recurses only into children that implement IFlexContainer, treating them as VLayout.
            // Each level's direct matches come before those of its nested layouts, in child order.
            foreach (var child in this.Children.Where(child => child is IFlexContainer).Cast<VLayout>())
            {
                list.AddRange(child.ChildrenOfTypeRecurse<T>());
            }

            return list;
        }

        IEnumerator IEnumerable.GetEnumerator() => this.Children.GetEnumerator();

        public virtual void Add(VVisualElement child) => this.Children.Add(child);

        public virtual void Add(params VVisualElement[] children) => this.Children.AddRange(children);

        public void AddRange(IEnumerable<VVisualElement> children)
        {
            this.Children.AddRange(children);
        }

        public virtual void InsertAt(int index, VVisualElement child)
        {
            this.Children.InsertAt(index, child);
        }

        public virtual void Remove(VVisualElement child)
        {
            if (child == null)
            {
                return;
            }

            this.Children.Remove(child);
        }

        public virtual void RemoveAt(int index) => this.Children.RemoveAt(index);

        public virtual void Clear() => this.Children.Clear();

        /// <summary>
        /// This is a named element finder that recursively traverses an element subtree looking for a child with a specific name set on it.
        /// This is useful for providing a semantic naming scheme for a visually designed layout tree and then accessing specifc elements
        /// in the tree by name.
        /// </summary>
        /// <typeparam name="T">The type of element to return</typeparam>
        /// <param name="childName">The name of the element</param>
        /// <returns>"null" if there were no elements found with a matching type and name, otherwise the element that has a metaphor name attached to it and is of the specified type.</returns>
        public T Find<T>([CallerMemberName] string childName = null) where T : VVisualElement => this.Children.FindRecurse<T>(childName);

        public override void UpdatePath(VElement parent)
        {
            // Without a recorder, paths are not maintained at all, for this layout or its
            // children.
            if (AppConfig.Recorder == null)
                return;

            base.UpdatePath(parent);

            foreach (var child in this.Children)
            {
                // Each child's path is indexed by its position under this layout before the child
                // updates its own subtree.
                child.UIPath = UIPath.CreateIndexed(this, this.Children.IndexOf(child), child);
                child.UpdatePath(this);
            }
        }

        public override bool UpdateUI(bool updateAllProps = false)
        {
            // When native calls are ignored, neither this layout nor its children are touched, and
            // false is returned.
            if (IgnoreNativeCalls)
                return false;

            // The dirty flag is read before base.UpdateUI runs.
            var layoutIsDirty = this.Children.HasChanged;

            if (layoutIsDirty)
            {
                OnChildrenChanged();
            }

            base.UpdateUI(updateAllProps);
            // When the layout was dirty, children are refreshed by the rebuild in ChildrenToNative
            // instead, either now or when the batcher runs.
            if (!layoutIsDirty)
            {
                foreach (var child in this.Children.Where(c => !c.Excluded))
                {
                    child.UpdateUI(updateAllProps);
                }
            }

            return true;
        }

        protected void OnChildrenChanged()
        {
            // The layout passes itself as the parent when refreshing paths.
            this.UpdatePath(this);
            if (this.BatchNativeCalls)
            {
                Batcher.QueueRegen(this);
            }
            else
            {
                this.RegenerateNative();
            }
        }

        public virtual void RegenerateNative()
        {
            // With no native view yet, nothing is rebuilt and the change flag is not reset, so a
            // later UpdateUI tries again.
            if (this.NativeView == null)
            {
                return;
            }

            Synotec.Mobile.UI.VUtils.EnsureOnUiThread();

            this.RemoveNative();
            this.ChildrenToNative();
            // The flag is reset only after the native children match the collection.
            this.Children.ResetChanged();
        }

        protected void ChildrenToNative()
        {
            // Excluded children get no native view in this container.
            foreach (var child in this.Children.Where(c => !c.Excluded))
            {
                // A child that already has a native view is repositioned and given a full property
                // update; otherwise ToNative creates one.
                if (child.NativeView != null)
                {
                    child.SetNativeFrame();
                    child.UpdateUI(true);
                }
                else
                {
                    child.ToNative();
                }
                AddNative(child);
            }
        }

        public override void OnDetach()
        {
            // Children are detached before this layout's own detach.
            this.Children.DetachAll();
            base.OnDetach();
        }
    }
}
