// Part of the stand-in for the Android platform API (no registry serves Mono.Android for .NET here).

namespace Android.Views
{
    /// <summary>A touch event: action, position in the receiving view (GetX/GetY) and on screen (RawX/RawY).</summary>
    public sealed class MotionEvent : InputEvent
    {
        float x, y;

        MotionEvent(MotionEventActions action, float x, float y, float rawX, float rawY, long downTime, long eventTime)
        {
            Action = action;
            this.x = x;
            this.y = y;
            RawX = rawX;
            RawY = rawY;
            DownTime = downTime;
            EventTime = eventTime;
        }

        public MotionEventActions Action { get; private set; }

        public MotionEventActions ActionMasked => Action & MotionEventActions.Mask;

        public float RawX { get; }

        public float RawY { get; }

        public float X => x;

        public float Y => y;

        public long DownTime { get; }

        public long EventTime { get; }

        public int PointerCount => 1;

        public float GetX() => x;

        public float GetY() => y;

        public float GetX(int pointerIndex) => x;

        public float GetY(int pointerIndex) => y;

        public void SetLocation(float x, float y)
        {
            this.x = x;
            this.y = y;
        }

        public void SetAction(MotionEventActions action) => Action = action;

        /// <summary>A new event at a screen position (the receiving view's position is the same until dispatched into children).</summary>
        public static MotionEvent Obtain(long downTime, long eventTime, MotionEventActions action, float x, float y, int metaState)
        {
            return new MotionEvent(action, x, y, x, y, downTime, eventTime);
        }

        public static MotionEvent Obtain(MotionEvent other) => ObtainNoHistory(other);

        public static MotionEvent ObtainNoHistory(MotionEvent other)
        {
            return new MotionEvent(other.Action, other.x, other.y, other.RawX, other.RawY, other.DownTime, other.EventTime);
        }

        public void Recycle()
        {
        }
    }
}
