// Part of the stand-in for the Android platform API (no registry serves Mono.Android for .NET here).
using System;
using System.Collections.Generic;
using System.Reflection;

namespace Android.StandIn
{
    /// <summary>The system service objects: one per name for the process, made on first use from the stand-in type that plays it.</summary>
    static class SystemServices
    {
        static readonly Dictionary<string, string> typeNames = new Dictionary<string, string>
        {
            [Android.Content.Context.ActivityService] = "Android.App.ActivityManager",
            [Android.Content.Context.InputMethodService] = "Android.Views.InputMethods.InputMethodManager",
            [Android.Content.Context.WindowService] = "Android.StandIn.WindowManager",
            [Android.Content.Context.LayoutInflaterService] = "Android.Views.LayoutInflater",
            [Android.Content.Context.LocationService] = "Android.Locations.LocationManager",
            [Android.Content.Context.SensorService] = "Android.Hardware.SensorManager",
            [Android.Content.Context.PrintService] = "Android.Print.PrintManager",
            [Android.Content.Context.ConnectivityService] = "Android.Net.ConnectivityManager",
            [Android.Content.Context.NotificationService] = "Android.App.NotificationManager",
            [Android.Content.Context.ClipboardService] = "Android.Content.ClipboardManager",
            [Android.Content.Context.VibratorService] = "Android.OS.Vibrator",
            [Android.Content.Context.AudioService] = "Android.Media.AudioManager",
            [Android.Content.Context.PowerService] = "Android.OS.PowerManager",
        };

        static readonly Dictionary<string, Java.Lang.Object> services = new Dictionary<string, Java.Lang.Object>();

        public static Java.Lang.Object Get(Android.Content.Context context, string name)
        {
            if (name == null || !typeNames.TryGetValue(name, out var typeName))
                return null;
            lock (services)
            {
                if (services.TryGetValue(name, out var service))
                    return service;
                var type = typeof(SystemServices).Assembly.GetType(typeName);
                if (type == null)
                    return null;
                const BindingFlags any = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
                // The context argument is ignored: each service is built once per process with the
                // application context. On Android, a call on an Activity gives a LayoutInflater
                // cloned for that Activity's own context.
                var app = Android.App.Application.Context;
                var withContext = type.GetConstructor(any, null, new[] { typeof(Android.Content.Context) }, null);
                if (withContext != null)
                    service = (Java.Lang.Object)withContext.Invoke(new object[] { app });
                else
                {
                    var plain = type.GetConstructor(any, null, Type.EmptyTypes, null);
                    if (plain == null)
                        return null;
                    service = (Java.Lang.Object)plain.Invoke(null);
                }
                services[name] = service;
                return service;
            }
        }
    }
}
