/*
 * A divider element backed by a plain Android view whose only styled property is its background
 * color, white by default. ToNative creates the view, colors it and attaches it, and Attach then
 * refreshes the UI. Later BgColor changes reach the native view through SetNativeProperty, after
 * the base class has declined them.
 */
using System;
using System.Runtime.CompilerServices;
using Android.Content;
using Android.Views;
using SyneLix.Utils;

namespace Synotec.Mobile.UI
{
    public class VDivider : VVisualElement
    {
        public override Android.Views.View ToNative()
        {
            var view = new Android.Views.View((Context)GetContext());
            view.SetBackgroundColor(BgColor.ToColor());

            Attach(view);
            return view;
        }

        public override void Attach(Android.Views.View element, bool isReuse = false)
        {
            base.Attach(element);

            UpdateUI();
        }

        /// <summary>
        /// Returns true once the change has been applied. The base class gets the first try, and
        /// nothing is applied before a native view exists.
        /// </summary>
        public override bool SetNativeProperty([CallerMemberName] string propertyName = "")
        {
            if (base.SetNativeProperty(propertyName))
                return true;

            var view = NativeView;
            if (view == null) return false;
            
            if (propertyName == nameof(BgColor))
            {
                view.SetBackgroundColor(BgColor.ToColor());
                return true;
            }
            return false;
        }

        public VDivider()
        {
            // Defaults
            _BgColor = "#FFFFFF";
        }

        public VDivider(string name) : this()
        {
            Name = name;
        }

        /// <summary>
        /// Null arguments keep the current values, so only the arguments given change anything.
        /// </summary>
        public void Set(bool? visible = null, Func<VVisualElement, bool> visibleFn = null)
        {
            Visible = visible ?? Visible;
            VisibleFn = visibleFn ?? VisibleFn;
        }
    }
}
