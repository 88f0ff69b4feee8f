// Part of the stand-in for the Android platform API (no registry serves Mono.Android for .NET here).
using System.Globalization;

namespace Java.Lang
{
    /// <summary>Boxed Java double with value equality.</summary>
    public sealed class Double : Number
    {
        readonly double value;

        public Double(double value)
        {
            this.value = value;
        }

        public override int IntValue() => (int)value;

        public override long LongValue() => (long)value;

        public override double DoubleValue() => value;

        public override bool Equals(object obj) => obj is Double other && other.value.Equals(value);

        public override int GetHashCode() => value.GetHashCode();

        public override string ToString() => value.ToString(CultureInfo.InvariantCulture);
    }
}
