// Part of the stand-in for the Android platform API (no registry serves Mono.Android for .NET here).
using System;

namespace Android.Runtime
{
    /// <summary>Marks a parameter or return value whose int constants were turned into an enum.</summary>
    [AttributeUsage(AttributeTargets.Parameter | AttributeTargets.ReturnValue)]
    public sealed class GeneratedEnumAttribute : Attribute
    {
    }
}
