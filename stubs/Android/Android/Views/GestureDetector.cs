// Part of the stand-in for the Android platform API (no registry serves Mono.Android for .NET here).
using System;
using Android.Content;

namespace Android.Views
{
    /// <summary>Turns touch events into gestures: down, single tap up, long press (not timed here), scroll and fling.</summary>
    public class GestureDetector : Java.Lang.Object
    {
        readonly IOnGestureListener listener;
        MotionEvent down, last;

        public GestureDetector(Context context, IOnGestureListener listener)
        {
            this.listener = listener;
        }

        public GestureDetector(IOnGestureListener listener) : this(null, listener)
        {
        }

        /// <summary>Feeds one event: Down → OnDown; Move → OnScroll; Up → OnFling when it moved far and fast, else OnSingleTapUp.</summary>
        public bool OnTouchEvent(MotionEvent ev)
        {
            if (ev == null || listener == null)
                return false;
            switch (ev.Action & MotionEventActions.Mask)
            {
                case MotionEventActions.Down:
                    down = MotionEvent.ObtainNoHistory(ev);
                    last = down;
                    return listener.OnDown(ev);
                case MotionEventActions.Move:
                    if (down == null)
                        return false;
                    var dx = last.RawX - ev.RawX;
                    var dy = last.RawY - ev.RawY;
                    last = MotionEvent.ObtainNoHistory(ev);
                    return listener.OnScroll(down, ev, dx, dy);
                case MotionEventActions.Up:
                    if (down == null)
                        return false;
                    var start = down;
                    down = null;
                    float mx = ev.RawX - start.RawX, my = ev.RawY - start.RawY;
                    float seconds = Math.Max(0.001f, (ev.EventTime - start.EventTime) / 1000f);
                    if (Math.Abs(mx) + Math.Abs(my) > 8 * Android.StandIn.Host.Density)
                        return listener.OnFling(start, ev, mx / seconds, my / seconds);
                    return listener.OnSingleTapUp(ev);
                default:
                    down = null;
                    return false;
            }
        }

        /// <summary>Gesture callbacks.</summary>
        public interface IOnGestureListener : Android.Runtime.IJavaObject
        {
            bool OnDown(MotionEvent e);

            bool OnFling(MotionEvent e1, MotionEvent e2, float velocityX, float velocityY);

            void OnLongPress(MotionEvent e);

            bool OnScroll(MotionEvent e1, MotionEvent e2, float distanceX, float distanceY);

            void OnShowPress(MotionEvent e);

            bool OnSingleTapUp(MotionEvent e);
        }
    }
}
