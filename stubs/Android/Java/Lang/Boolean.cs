// Part of the stand-in for the Android platform API (no registry serves Mono.Android for .NET here).

namespace Java.Lang
{
    /// <summary>Boxed Java boolean with value equality.</summary>
    public sealed class Boolean : Object
    {
        public static readonly Boolean True = new Boolean(true);
        public static readonly Boolean False = new Boolean(false);

        readonly bool value;

        public Boolean(bool value)
        {
            this.value = value;
        }

        public bool BooleanValue() => value;

        public override bool Equals(object obj) => obj is Boolean other && other.value == value;

        public override int GetHashCode() => value.GetHashCode();

        public override string ToString() => value ? "true" : "false";
    }
}
