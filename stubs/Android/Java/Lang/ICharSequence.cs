// Part of the stand-in for the Android platform API (no registry serves Mono.Android for .NET here).

namespace Java.Lang
{
    /// <summary>A readable sequence of characters.</summary>
    public interface ICharSequence : Android.Runtime.IJavaObject
    {
        int Length();

        char CharAt(int index);
    }
}
