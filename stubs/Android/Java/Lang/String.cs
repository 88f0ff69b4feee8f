// Part of the stand-in for the Android platform API (no registry serves Mono.Android for .NET here).

namespace Java.Lang
{
    /// <summary>Java string peer; equality by value, as Java's equals (FindViewWithTag relies on it).</summary>
    public sealed class String : Object, ICharSequence
    {
        readonly string value;

        public String(string value)
        {
            this.value = value ?? "";
        }

        public int Length() => value.Length;

        public char CharAt(int index) => value[index];

        public override bool Equals(object obj)
        {
            return obj is String other ? other.value == value : obj is string s && s == value;
        }

        public override int GetHashCode() => value.GetHashCode();

        public override string ToString() => value;
    }
}
