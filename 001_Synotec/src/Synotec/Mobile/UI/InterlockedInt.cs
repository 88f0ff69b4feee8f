using System.Threading;

namespace Synotec.Mobile.UI
{
    public class InterlockedInt
    {
        private int _value;

        public InterlockedInt(int value = 0)
        {
            _value = value;
        }

        public int Increment()
        {
            return Interlocked.Increment(ref _value);
        }

        public int Decrement()
        {
            return Interlocked.Decrement(ref _value);
        }

        /// <summary>
        /// Adding 0 atomically returns a value with a full fence, so a reader on another thread
        /// sees the latest write.
        /// </summary>
        public int GetValue()
        {
            // This is a trick to get the current value from another thread without
            // setting/resetting value;
            return Interlocked.Add(ref _value, 0);
        }

        public int SetValue(int value)
        {
            // Returns the previous value, not the new one.
            return Interlocked.Exchange(ref _value, value);
        }
    }
}
