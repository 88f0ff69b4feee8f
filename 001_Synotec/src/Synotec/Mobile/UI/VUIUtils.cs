/*
 * Marker attributes for excluding members from UI state and event handling, where UIPath.Create
 * reads IgnoreEvents, plus two exceptions for a mutated UI and a call made off the UI thread.
 */
using System;

namespace Synotec.Mobile.UI
{
    public class IgnoreStateAttribute : Attribute
    {
    }

    public class IgnoreEventsAttribute : Attribute
    {
    }

    public class UIHasMutatedException : Exception
    {
        public UIHasMutatedException()
        {
        }
    }

    public class NotOnUiThreadException : Exception
    {
        public NotOnUiThreadException() : base("This code must be run on the UI thread")
        {

        }
    }
}
