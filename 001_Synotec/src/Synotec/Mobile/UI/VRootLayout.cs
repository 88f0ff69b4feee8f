/*
 * Acts as the root of a layout tree: it holds the context and input worker, runs the flex layout
 * and drains batched native work on the UI thread. FlexEngine computes the layout, then
 * ApplyLayout pushes frames down the tree. RunRegens, RunSetters and RunNativeCalls carry out
 * queued regenerations, property setters and method calls, each on the UI thread and each emptying
 * what it was given.
 */
using Synotec.Common.Utils;
using Synotec.Mobile.Abstraction;
using Synotec.Mobile.UI;

using System.Collections.Generic;

namespace Synotec.Mobile.UI
{
    public partial class VRootLayout: VLayout, IFlexRoot
    {
        [IgnoreState]
        public int MutationId { get; set; }
        public IContext Context { get; set; }
        public override NativeUIBatcher Batcher
        {
            get
            {
                // A layout that is its own root has no batcher; a nested root uses the batcher of
                // the root found through its parent.
                if (RootLayout == this)
                {
                    return null;
                }
                return RootLayout?.Batcher;
            }
        }
        public BackgroundWorker InputWorker { get; protected set; }
        /// <summary>
        /// The root is looked up once and cached in _root. With no parent, the layout is its own
        /// root.
        /// </summary>
        protected override VRootLayout RootLayout { get { return _root ?? (_root = Parent != null ? Parent.Root as VRootLayout : this); } }

        protected void CalcAndApplyLayout()
        {
            CalcLayout();
            // The layout is calculated on the calling thread and only the frame application moves
            // to the UI thread; with no Context, nothing is applied.
            Context?.QueueOnUiThread(ApplyLayout);
        }

        public void CalcLayout(bool viewportOnly = false, bool runImmediate=false)
        {
            FlexEngine.Layout(this, viewportOnly);
        }

        public virtual void ApplyLayout()
        {
            VUtils.EnsureOnUiThread();
            // The root frame is set first, then frames are applied recursively through the
            // children.
            SetNativeFrame();
            Children?.SetNativeFrameRecurse();            
        }        
        
        public void RunRegens(Queue<VLayout> queue)
        {
            if (IgnoreNativeCalls)
            {
                return;
            }
            VUtils.EnsureOnUiThread();
            while (queue.HasValues())
            {                
                // Peeking before dequeueing leaves a layout in the queue if its regeneration
                // throws.
                queue.Peek().RegenerateNative();
                queue.Dequeue();
            }
        }
        
        public void RunSetters(IDictionary<VVisualElement, HashSet<string>> batch)
        {
            VUtils.EnsureOnUiThread();
            foreach (var pair in batch)
            {
                foreach (var propertyName in pair.Value)
                {
                    pair.Key.SetNativeProperty(propertyName);
                }
            }
            // The batch is cleared only after the loop, because clearing a dictionary inside its
            // own foreach would throw.
            batch.Clear();
        }

        public void RunNativeCalls(IDictionary<VVisualElement, List<NativeUIBatcher.CallInfo>> batch)
        {
            VUtils.EnsureOnUiThread();
            foreach (var pair in batch)
            {
                foreach (var info in pair.Value)
                {
                    pair.Key.InvokeNative(info.Parameters, info.Method);
                }
            }
            batch.Clear();
        }

        public override void OnDetach()
        {
            base.OnDetach();
            // Dropping the context after detach stops CalcAndApplyLayout from queueing further UI
            // work.
            Context = null;
        }
    }
}
