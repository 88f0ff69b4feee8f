// Part of the stand-in for the Android platform API (no registry serves Mono.Android for .NET here).

namespace Android
{
    /// <summary>The framework's own resource ids.</summary>
    public sealed class Resource
    {
        /// <summary>Framework view ids.</summary>
        public static class Id
        {
            public const int Content = 16908290;
            public const int Text1 = 16908308;
            public const int Text2 = 16908309;
            public const int Message = 16908299;
            public const int Button1 = 16908313;
            public const int Button2 = 16908314;
            public const int Button3 = 16908315;
        }

        /// <summary>Framework attributes (view states among them).</summary>
        public static class Attribute
        {
            public const int AlertDialogIcon = 16843605;
            public const int StateChecked = 16842912;
            public const int StateEnabled = 16842910;
            public const int StateFocused = 16842908;
            public const int StatePressed = 16842919;
            public const int StateSelected = 16842913;
        }

        /// <summary>Framework layouts.</summary>
        public static class Layout
        {
            public const int SimpleListItem1 = 17367043;
            public const int SimpleSpinnerItem = 17367048;
            public const int SimpleSpinnerDropDownItem = 17367049;
        }
    }
}
