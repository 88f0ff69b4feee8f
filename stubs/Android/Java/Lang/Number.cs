// Part of the stand-in for the Android platform API (no registry serves Mono.Android for .NET here).

namespace Java.Lang
{
    /// <summary>Base of the boxed Java numbers.</summary>
    public abstract class Number : Object
    {
        public abstract int IntValue();

        public abstract long LongValue();

        public abstract double DoubleValue();
    }
}
