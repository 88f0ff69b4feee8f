// Part of the stand-in for the Android platform API (no registry serves Mono.Android for .NET here).
using System;

namespace Android.Views.InputMethods
{
    /// <summary>The editor action of the keyboard's enter key.</summary>
    [Flags]
    public enum ImeAction
    {
        ImeNull = 0,
        Unspecified = 0,
        None = 1,
        Go = 2,
        Search = 3,
        Send = 4,
        Next = 5,
        Done = 6,
        Previous = 7,
        ImeMaskAction = 255,
        NoExtractUi = 268435456,
    }
}
