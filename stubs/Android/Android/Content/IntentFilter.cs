// Part of the stand-in for the Android platform API (no registry serves Mono.Android for .NET here).
using System.Collections.Generic;

namespace Android.Content
{
    /// <summary>Intent actions a component accepts (held only).</summary>
    public class IntentFilter : Java.Lang.Object
    {
        readonly List<string> actions = new List<string>();

        public IntentFilter()
        {
        }

        public IntentFilter(string action)
        {
            actions.Add(action);
        }

        public void AddAction(string action) => actions.Add(action);

        public bool HasAction(string action) => actions.Contains(action);
    }
}
