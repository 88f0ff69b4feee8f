// Part of the stand-in for the Android platform API (no registry serves Mono.Android for .NET here).
using System;
using Android.Content.PM;

namespace Android.App
{
    /// <summary>Declares an activity (the manifest entry).</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
    public sealed class ActivityAttribute : Attribute
    {
        public string Theme { get; set; }

        public ConfigChanges ConfigurationChanges { get; set; }

        public bool MainLauncher { get; set; }

        public bool NoHistory { get; set; }

        public string Icon { get; set; }

        public string RoundIcon { get; set; }

        public string Label { get; set; }

        public bool Exported { get; set; }

        public ScreenOrientation ScreenOrientation { get; set; }

        public LaunchMode LaunchMode { get; set; }
    }
}
