/*
 * Small support types for the virtual UI. They cover a map annotation with title, subtitle and
 * icon, the arguments of a map selection change, gradient stops, and a per-corner radius
 * description. VPropertyManager is a reflection cache of public settable properties. It builds a
 * name-to-PropertyInfo dictionary once per runtime type, filters it into delegate, non-delegate,
 * typed or populated Fn properties, and gets or sets values by name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Synotec.Common;
using Synotec.Common.Utils;
using Synotec.Mobile.Pages.FormWidgets;
using Synotec.Mobile.Utils;
using SkiaSharp;

namespace Synotec.Mobile.UI
{
    public class VMapAnnotation : VVisualElement, ILatLng
    {
        public VMapAnnotation()
        {
            // Index starts at -1, the same default MapSelectionChangedArgs uses.
            Index = -1;
            Title = new VLabel()
            {
                FontSize = AppConfig.Styles.FontSize_M - 1,
                FontColor = AppConfig.Styles.Color_TextDark,
                FontStyle = FontStyle.Bold
            };
            Subtitle = new VLabel()
            {
                FontSize = AppConfig.Styles.FontSize_S - 1,
                FontColor = AppConfig.Styles.Color_TextMediumDark
            };
        }

        public bool HasPopup()
        {
            // Title and Subtitle are dereferenced without null checks; the constructor sets both,
            // so they must not be replaced with null.
            return Icon != null || Title.Text.HasValue() || Subtitle.Text.HasValue();
        }

        public VLabel Title { get; set; }

        public VLabel Subtitle { get; set; }

        public VImage Icon { get; set; }

        public double Latitude { get; set; }

        public double Longitude { get; set; }

        public int Index { get; set; }

        public bool Selected { get; set; }
    }

    public class MapSelectionChangedArgs
    {
        public GeoPoint GeoPoint { get; set; }
        /// <summary>
        /// Stays -1 when the parameterless constructor is used.
        /// </summary>
        public int Index { get; set; } = -1;

        public MapSelectionChangedArgs()
        {
        }

        public MapSelectionChangedArgs(GeoPoint geoPoint, int index)
        :this()
        {
            GeoPoint = geoPoint;
            Index = index;
        }
    }

    public class GradientPoint
    {
        public string Color { get; set; }
        public double Offset { get; set; }
    }

    public class CornerRadius
    {
        public CornerRadius() { }
        /// <summary>
        /// Every corner defaults to on, so new CornerRadius(8) rounds all four corners.
        /// </summary>
        public CornerRadius(int radius, bool topLeft = true, bool topRight = true, bool bottomRight = true, bool bottomLeft = true)
        {
            Radius = radius;
            TopLeft = topLeft;
            TopRight = topRight;
            BottomRight = bottomRight;
            BottomLeft = bottomLeft;
        }

        public int Radius { get; set; }
        public bool TopLeft { get; set; }
        public bool TopRight { get; set; }
        public bool BottomRight { get; set; }
        public bool BottomLeft { get; set; }
        /// <summary>
        /// Each corner value is Radius when that corner is enabled and 0 otherwise; for example,
        /// Top(6) gives TopLeftValue 6 and BottomLeftValue 0.
        /// </summary>
        public int TopLeftValue => TopLeft ? Radius : 0;
        public int TopRightValue => TopRight ? Radius : 0;
        public int BottomRightValue => BottomRight ? Radius : 0;
        public int BottomLeftValue => BottomLeft ? Radius : 0;

        public bool IsAll()
        {
            return TopLeft && TopRight && BottomLeft && BottomRight;
        }

        public bool IsTopOnly()
        {
            return TopLeft && TopRight && !BottomLeft && !BottomRight;
        }

        public bool IsBottomOnly()
        {
            return !TopLeft && !TopRight && BottomLeft && BottomRight;
        }

        public override bool Equals(object obj)
        {
            // The GetType check makes an instance of a derived type unequal even when its fields
            // match.
            if (obj == null || GetType() != obj.GetType() || !(obj is CornerRadius other))
                return false;

            return this.Radius == other.Radius &&
                this.TopLeft == other.TopLeft &&
                this.TopRight == other.TopRight &&
                this.BottomRight == other.BottomRight &&
                this.BottomLeft == other.BottomLeft;
        }

        /// <summary>
        /// None has radius 0 and every corner off. Each static member returns a fresh instance, so
        /// compare instances with Equals rather than by reference.
        /// </summary>
        public static CornerRadius None => new();

        public static CornerRadius All(int radius) => new() { Radius = radius, TopLeft = true, TopRight = true, BottomRight = true, BottomLeft = true };

        public static CornerRadius Top(int radius) => new() { Radius = radius, TopLeft = true, TopRight = true };

        public static CornerRadius Bottom(int radius) => new() { Radius = radius, BottomLeft = true, BottomRight = true };

        /// <summary>
        /// Left enables the top-left and bottom-left corners.
        /// </summary>
        public static CornerRadius Left(int radius) => new() { Radius = radius, BottomLeft = true, TopLeft = true };

        public static CornerRadius Right(int radius) => new() { Radius = radius, TopRight = true, BottomRight = true };
    }

    static class VPropertyManager
    {
        private static Dictionary<Type, Dictionary<string, PropertyInfo>> _typeMap = new Dictionary<Type, Dictionary<string, PropertyInfo>>();

        public static Dictionary<string, PropertyInfo> GetAllProperties(Type type)
        {
            // On the first request for a type, this collects the public instance properties that
            // have a public setter and no index parameters. Later calls reuse the cached
            // dictionary.
            if (!_typeMap.ContainsKey(type))
            {
                var properties = new Dictionary<string, PropertyInfo>();

                foreach (var property in type.GetProperties(BindingFlags.Instance | BindingFlags.Public)
                                             .Where(p => !p.GetIndexParameters().Any() && (p.GetSetMethod() != null)))
                    properties.Add(property.Name, property);

                _typeMap.Add(type, properties);
            }

            return _typeMap[type];
        }

        public static IEnumerable<PropertyInfo> GetPropertiesOfType(object instance, Type ofType)
        {
            // Matches properties whose declared type is ofType or is assignable to it, for example
            // a subclass or an implementing type.
            return GetAllProperties(instance.GetType()).Where(p => p.Value.PropertyType != null && ofType.IsAssignableFrom(p.Value.PropertyType))
                                                       .Select(p => p.Value);
        }

        public static IEnumerable<PropertyInfo> GetNonDelegateProperties(object instance)
        {
            var delegateType = typeof(MulticastDelegate);
            // Uses MulticastDelegate as the dividing line, which Action and Func types derive
            // from.
            return GetAllProperties(instance.GetType()).Where(p => p.Value.PropertyType != null && !delegateType.IsAssignableFrom(p.Value.PropertyType))
                                                       .Select(p => p.Value);
        }

        public static IEnumerable<PropertyInfo> GetDelegateProperties(object instance)
        {
            var delegateType = typeof(MulticastDelegate);
            return GetAllProperties(instance.GetType()).Where(p => p.Value.PropertyType != null && delegateType.IsAssignableFrom(p.Value.PropertyType))
                                                       .Select(p => p.Value);
        }

        public static IEnumerable<PropertyInfo> GetPopulatedFnProperties(object instance)
        {
            // Reads each delegate property's value, keeping only those whose name ends in Fn and
            // which currently hold a delegate.
            return GetDelegateProperties(instance).Where(p => p.Name.EndsWith("Fn") && p.GetValue(instance) != null);
        }

        public static IEnumerable<string> GetAllPropertyNames(object instance)
        {
            return GetAllProperties(instance.GetType()).Keys;
        }

        public static object GetValue(object instance, string propertyName)
        {
            // The dictionary indexer throws KeyNotFoundException when the name is not a public,
            // settable, non-indexed property of the instance's runtime type.
            return GetAllProperties(instance.GetType())[propertyName].GetValue(instance, null);
        }

        public static void SetValue(object instance, string propertyName, object value)
        {
            GetAllProperties(instance.GetType())[propertyName].SetValue(instance, value, null);
        }
    }
}
