/*
 * Builds the Android view for a scroll layout: a ScrollView, or a HorizontalScrollView for row
 * directions, holding one LinearLayout that receives the child views. ScrollTo is queued through
 * QueueNativeCall and later runs in InvokeNative, which measures the element inside the inner
 * layout after a delay. The horizontal variant hooks a touch handler on attach; on detach that
 * handler is removed and the inner layout reference is dropped.
 */
using Android.App;
using Android.Content;
using Android.Database;
using Android.Gestures;
using Android.Graphics;
using Android.OS;
using Android.Views;
using Android.Views.InputMethods;
using Android.Widget;
using Synotec.Common.Utils;
using SyneLix.Activities;
using SyneLix.UI;
using SyneLix.Utils;
using Synotec.Mobile;
using System;
using System.Linq;
using Java.Lang;
using Exception = System.Exception;
using Android.Util;

namespace Synotec.Mobile.UI
{
    public partial class VScrollLayout
    {
        /// <summary>
        /// Child views are added to this inner LinearLayout, not to the scroll view, which takes a
        /// single child.
        /// </summary>
        LinearLayout _internal;

        public override View ToNative()
        {
            ViewGroup scrollView;
            ViewGroup.MarginLayoutParams internalParams;
            // Row directions scroll sideways, so the inner layout wraps its width and fills the
            // height; column directions do the reverse.
            if (Flex.Direction.In(FlexDirection.Row, FlexDirection.RowReverse))
            {
                // FillViewport stretches a short inner layout to the viewport, and the scroll bars
                // overlay the content outside the padding.
                scrollView = new HorizontalScrollView(GetContext())
                {
                    FillViewport = true,
                    ScrollBarStyle = ScrollbarStyles.OutsideOverlay
                };
                internalParams = new ViewGroup.MarginLayoutParams(ViewGroup.LayoutParams.WrapContent, ViewGroup.LayoutParams.MatchParent);
            }
            else
            {
                scrollView = new ScrollView(GetContext())
                {
                    FillViewport = true,
                    ScrollBarStyle = ScrollbarStyles.OutsideOverlay
                };
                internalParams = new ViewGroup.MarginLayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.WrapContent);
            }
            _internal = new LinearLayout(GetContext()) { LayoutParameters = internalParams };
            scrollView.AddView(_internal);
            Attach(scrollView);
            return scrollView;
        }

        /// <summary>
        /// Touch handler for the horizontal scroll view only. While a gesture is in progress the
        /// form activity ignores touches, and it clears the flag on Up or Cancel. The event is then
        /// forwarded so the view still scrolls.
        /// </summary>
        void OnTouch(object sender, View.TouchEventArgs e)
        {
            if (GetContext() is FormActivity a)
            {
                a.IgnoreTouches = !(e.Event.Action == MotionEventActions.Up || e.Event.Action == MotionEventActions.Cancel);
            }
            (sender as HorizontalScrollView)?.OnTouchEvent(e.Event);                        
        }

        protected override void AddNative (VVisualElement child)
        {
            View childView = child.NativeView;
            // A native view can have only one parent, so it is removed from any previous parent
            // before being added.
            if (childView.Parent != null)
            {
                (childView.Parent as ViewGroup)?.RemoveView(childView);
            }
            _internal.AddView(childView);
        }

        protected override void RemoveNative ()
        {
            // Only the inner layout's children are removed, and the inner layout stays in the
            // scroll view. After OnDetachNative, _internal is null and this does nothing.
            _internal?.RemoveAllViews();
        }

        public override bool InvokeNative (object [] parameters, string methodName)
		{
			if (base.InvokeNative (parameters, methodName))
			{
				return true;
			}
            var verticalScrollView = NativeView as ScrollView;
            var horizontalScrollView = NativeView as HorizontalScrollView;
            if (verticalScrollView == null && horizontalScrollView == null)
            {
                return false;
            }            
			if (methodName == "ScrollTo")
			{
                // parameters[0] is the element passed to ScrollTo. With no element, or one without
                // a native view, the call is reported as unhandled.
                var element = parameters [0] as VVisualElement;
                if (element == null || element.NativeView == null)
                {
                    return false;
                }
                // InnerLayout is the first child model. Its native view must be a ViewGroup to
                // translate the element's rectangle into its coordinates.
                View innerView = InnerLayout.NativeView;
                var innerScrollNative = innerView as ViewGroup;
				if (innerScrollNative == null)
                {
                    return false;
                }
                if (verticalScrollView != null)
                {
                    // The scroll runs 200 ms later on the view's queue, after this method has
                    // already returned true; any exception inside it is swallowed.
                    verticalScrollView.PostDelayed(()=> {
                        try
                        {
                            var vRect = new Rect();
                            element.NativeView.GetDrawingRect(vRect);
                            // The drawing rectangle starts in the element's own coordinates and is
                            // shifted into the inner layout's, so Top becomes the element's offset
                            // from the start of the scrolled content.
                            innerScrollNative.OffsetDescendantRectToMyCoords(element.NativeView, vRect);
                            verticalScrollView.SmoothScrollTo(0, vRect.Top);
                        }
                        catch { }
                    }, 200);
                }
                else
                {
                    horizontalScrollView.PostDelayed(() => {
                        try
                        {
                            var vRect = new Rect();
                            element.NativeView.GetDrawingRect(vRect);
                            innerScrollNative.OffsetDescendantRectToMyCoords(element.NativeView, vRect);
                            // The element is centred: the target is its left edge, minus half the
                            // viewport, plus half its width. For an element at 600 that is 100
                            // wide in a 400 wide view, the target is 600 - 200 + 50 = 450.
                            horizontalScrollView.SmoothScrollTo(vRect.Left - (horizontalScrollView.Width / 2) + (element.NativeView.Width / 2), 0);
                        }
                        catch { }
                    }, 200);
                }					                    
				return true;
			}
			return false;
        }
        
        public override void Attach (View element, bool isReuse = false)
        {
            base.Attach (element, isReuse);
            // Only the horizontal scroll view gets the touch handler, and OnDetachNative removes
            // it under the same type check.
            if (element is HorizontalScrollView hScroll)
            {
                hScroll.Touch += OnTouch;
            }
        }

        public override void OnDetachNative ()
        {
            // Dropping the reference makes a later RemoveNative do nothing until ToNative builds a
            // new inner layout.
            _internal = null;
            if (NativeView is HorizontalScrollView hScroll)
            {
                hScroll.Touch -= OnTouch;
            }
            base.OnDetachNative();
        }

        protected override string DumpNativeElement ()
		{
            return VUtils.DumpNative(NativeView) + ", internal: " + VUtils.DumpNative (_internal);
		}

        public void ScrollTo(VVisualElement element)
        {
            var m = new object[] { element };
            // The element is the single parameter, matching the parameters[0] read in
            // InvokeNative.
            QueueNativeCall(m, "ScrollTo");
        }

        public void ToggleVerticalScrollbar()
        {
            QueueNativeCall("ToggleVerticalScrollbar");
        }
        
        public VLayout InnerLayout
        {
            // First throws when there are no children, and the result is null if the first child
            // is not a VLayout.
            get { return Children.First() as VLayout; }
        }	        
    }
}
