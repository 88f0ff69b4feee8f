// Part of the stand-in for the Android platform API (no registry serves Mono.Android for .NET here).
using System;
using System.Collections.Generic;

namespace Android.Views
{
    /// <summary>
    /// Tree-wide notifications of a window (or of a detached view tree, merged into the window's when attached):
    /// GlobalLayout after each layout pass, scroll changes.
    /// </summary>
    public sealed class ViewTreeObserver : Java.Lang.Object
    {
        EventHandler globalLayout;
        readonly List<IOnScrollChangedListener> scrollListeners = new List<IOnScrollChangedListener>();
        readonly List<IOnGlobalLayoutListener> layoutListeners = new List<IOnGlobalLayoutListener>();

        internal ViewTreeObserver()
        {
        }

        public bool IsAlive => true;

        public event EventHandler GlobalLayout
        {
            add => globalLayout += value;
            remove => globalLayout -= value;
        }

        public void AddOnGlobalLayoutListener(IOnGlobalLayoutListener listener)
        {
            if (listener != null)
                layoutListeners.Add(listener);
        }

        public void RemoveOnGlobalLayoutListener(IOnGlobalLayoutListener listener) => layoutListeners.Remove(listener);

        public void AddOnScrollChangedListener(IOnScrollChangedListener listener)
        {
            if (listener != null)
                scrollListeners.Add(listener);
        }

        public void RemoveOnScrollChangedListener(IOnScrollChangedListener listener) => scrollListeners.Remove(listener);

        public void DispatchOnGlobalLayout()
        {
            globalLayout?.Invoke(this, EventArgs.Empty);
            foreach (var l in layoutListeners.ToArray())
                l.OnGlobalLayout();
        }

        internal void DispatchOnScrollChanged()
        {
            foreach (var l in scrollListeners.ToArray())
                l.OnScrollChanged();
        }

        internal void MergeInto(ViewTreeObserver target)
        {
            if (target == this)
                return;
            target.globalLayout += globalLayout;
            globalLayout = null;
            target.layoutListeners.AddRange(layoutListeners);
            layoutListeners.Clear();
            target.scrollListeners.AddRange(scrollListeners);
            scrollListeners.Clear();
        }

        /// <summary>Called after a layout pass.</summary>
        public interface IOnGlobalLayoutListener : Android.Runtime.IJavaObject
        {
            void OnGlobalLayout();
        }

        /// <summary>Called when something in the tree scrolled.</summary>
        public interface IOnScrollChangedListener : Android.Runtime.IJavaObject
        {
            void OnScrollChanged();
        }
    }
}
