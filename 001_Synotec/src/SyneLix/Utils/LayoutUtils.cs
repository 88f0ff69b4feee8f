/*
 * Builds Android layout parameters, rounded and pressed-state backgrounds, and a custom alert
 * dialog in code, plus a recursive enable switch for view trees. The background overloads all end
 * in one method that takes per-corner radii, with CornerRadius values and border widths passed
 * through Dps() on the way. The button background calls that method twice, once for its normal
 * state and once for its pressed state. The dialog inflates app_custom_alert and routes list item
 * clicks to the caller's handler. Every method is static and keeps no state between calls.
 */
using Android.Content;
using Android.Content.Res;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Views;
using Android.Widget;
using Synotec.Mobile;
using Synotec.Mobile.UI;
using System;
using System.Collections.Generic;

namespace SyneLix.Utils
{
    /// <summary>
    /// Utility functions for when the UI isn't built that much with UI XMLs.
    /// </summary>
    public static class LayoutUtils
    {
        #region Layout params
        public static LinearLayout.LayoutParams LayoutFillWidthWrapHeight()
        {
            return new LinearLayout.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.WrapContent);
        }
        public static LinearLayout.LayoutParams LayoutWrapWidthWrapHeight()
        {
            return new LinearLayout.LayoutParams(ViewGroup.LayoutParams.WrapContent, ViewGroup.LayoutParams.WrapContent);
        }
        public static LinearLayout.LayoutParams LayoutFillWidthFillHeight()
        {
            return new LinearLayout.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.MatchParent);
        }
        /// <summary>
        /// Width is driven by weight: below 1 the width is 0, so LinearLayout hands out space by
        /// weight alone, and exactly 1 falls back to MatchParent. The weight is a true fraction of
        /// the row only when the siblings' weights, or the parent's WeightSum, add up to 1; e.g.
        /// 0.3 beside a 0.7 sibling gets 30%. Values outside 0..1 throw.
        /// </summary>
        public static LinearLayout.LayoutParams LayoutPercWidthWrapHeight(float percWidth)
        {
            if (percWidth > 1 || percWidth < 0)
                throw new ArgumentOutOfRangeException("percWidth must be between 0 and 1");

            var layoutParams = new LinearLayout.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.WrapContent)
            {
                Weight = percWidth,
                Width = percWidth < 1 ? 0 : ViewGroup.LayoutParams.MatchParent
            };
            return layoutParams;
        }
        /// <summary>
        /// Vertical counterpart of LayoutPercWidthWrapHeight: the weight sets the share of a
        /// vertical LinearLayout's height, with height 0 below 1 and MatchParent at exactly 1.
        /// </summary>
        public static LinearLayout.LayoutParams LayoutWrapWidthPercHeight(float percHeight)
        {
            if (percHeight > 1 || percHeight < 0)
                throw new ArgumentOutOfRangeException("percHeight must be between 0 and 1");

            var layoutParams = new LinearLayout.LayoutParams(ViewGroup.LayoutParams.WrapContent, ViewGroup.LayoutParams.MatchParent)
            {
                Weight = percHeight,
                Height = percHeight < 1 ? 0 : ViewGroup.LayoutParams.MatchParent
            };
            return layoutParams;
        }

        /// <summary>
        /// Appends an invisible view with zero width and weight 1, which takes up the leftover
        /// width of a horizontal LinearLayout and pushes any children added after it to the far
        /// edge.
        /// </summary>
        public static void AddFillSpaceView(this LinearLayout toLayout, Context context)
        {
            var empty = new View(context);
            using (var lp = new LinearLayout.LayoutParams(0, 1))
            {
                lp.Weight = 1;
                empty.LayoutParameters = lp;
                toLayout.AddView(empty);
            }
        }
        /// <summary>
        /// The height is used as given, with no Dps() conversion, so it is taken in pixels; zero
        /// and negative heights throw.
        /// </summary>
        public static LinearLayout.LayoutParams LayoutWrapWidthIntHeight(int height)
        {
            if (height < 1)
                throw new ArgumentOutOfRangeException("intHeight must be > 1");

            var layoutParams = new LinearLayout.LayoutParams(ViewGroup.LayoutParams.WrapContent, height);
            return layoutParams;
        }
        #endregion

        #region Backgrounds
        public static GradientDrawable GetCustomBackground(GradientDrawable.Orientation gradientOrientation, int[] bgColors, float radiusTopLeftDps, float radiusTopRightDps, float radiusBotRightDps, float radiusBotLeftDps, Color borderColor, int borderWidthDps)
        {
            var shape = new GradientDrawable(gradientOrientation, bgColors);
            // SetCornerRadii takes eight values, an x and a y radius for each corner in the order
            // top-left, top-right, bottom-right, bottom-left; repeating each value keeps every
            // corner circular.
            shape.SetCornerRadii(new[] { radiusTopLeftDps, radiusTopLeftDps, radiusTopRightDps, radiusTopRightDps, radiusBotRightDps, radiusBotRightDps, radiusBotLeftDps, radiusBotLeftDps });
            // Radii and border width are applied exactly as received, so they are density-scaled
            // only when a caller has already converted them, as the overloads below do.
            shape.SetStroke(borderWidthDps, borderColor);
            return shape;
        }

        public static GradientDrawable GetCustomBackground(int[] bgColors, CornerRadius corner, Color borderColor, int borderWidth)
        {
            return GetCustomBackground(GradientDrawable.Orientation.TopBottom, bgColors, corner.TopLeftValue.Dps(), corner.TopRightValue.Dps(),
                                        corner.BottomRightValue.Dps(), corner.BottomLeftValue.Dps(), borderColor, borderWidth.Dps());
        }

        /// <summary>
        /// Repeating the single color as both gradient stops gives a solid fill.
        /// </summary>
        public static GradientDrawable GetCustomBackground(int bgColor, CornerRadius corner, Color borderColor, int borderWidth)
        {
            return GetCustomBackground(new[] { bgColor, bgColor }, corner, borderColor, borderWidth);
        }

        /// <summary>
        /// A gradient background for buttons. The gradient goes from a lighter color to a darker color.
        /// Pressed is different than Released.
        /// Based on AppConfig.Styles.UI_Theme:
        ///    If theme is a Flat, the background uses the base color only and has no border.
        /// </summary>
        public static StateListDrawable GetGradientBtnBackground(Color baseColor, CornerRadius radius)
        {
            return GetGradientBtnBackground(baseColor, radius.TopLeftValue.Dps(), radius.TopRightValue.Dps(),
                                        radius.BottomRightValue.Dps(), radius.BottomLeftValue.Dps());
        }

        /// <summary>
        /// The normal state is a top-to-bottom gradient from the base color to a darker shade that
        /// also colors the border. The pressed state is a flat fill of the base color with a border
        /// twice as thick.
        /// </summary>
        private static StateListDrawable GetGradientBtnBackground(Color baseColor, float radiusTopLeftDps, float radiusTopRightDps, float radiusBotRightDps, float radiusBotLeftDps)
        {
            int red = baseColor.R;
            int green = baseColor.G;
            int blue = baseColor.B;

            // In case of we don't have a transparent background.
            if (baseColor != Color.Transparent)
            {
                red = (int)(red * 0.75);
                green = (int)(green * 0.75);
                blue = (int)(blue * 0.75);
            }

            var borderWidth = 1.Dps();
            // The Flat theme removes the border and undoes the darkening, so the darker stop gets
            // the base color's own channels.
            if (AppConfig.Styles.UI_Theme == Synotec.Mobile.Abstraction.AppTheme.Flat)
            {
                borderWidth = 0;
                red = baseColor.R;
                green = baseColor.G;
                blue = baseColor.B;
            }

            var palePrimaryColor = baseColor.ToArgb();
            // The darker shade is always fully opaque, so any alpha in the base color survives
            // only in the pale stop. A transparent base gives a transparent shade and border.
            var strongPrimaryColor = palePrimaryColor == Color.Transparent.ToArgb()
                                     ? Color.Transparent
                                     : Color.Argb(255, red, green, blue);

            var outerBg = GetCustomBackground(GradientDrawable.Orientation.TopBottom, new[] { palePrimaryColor, strongPrimaryColor },
                                        radiusTopLeftDps, radiusTopRightDps, radiusBotRightDps, radiusBotLeftDps, strongPrimaryColor, borderWidth);
            var innerBg = GetCustomBackground(GradientDrawable.Orientation.TopBottom, new[] { palePrimaryColor, palePrimaryColor },
                                        radiusTopLeftDps, radiusTopRightDps, radiusBotRightDps, radiusBotLeftDps, strongPrimaryColor, borderWidth * 2);
            var resss = new StateListDrawable();
            // StateListDrawable uses the first entry whose states match, and the empty state set
            // matches everything. The pressed entry must therefore be added before the default
            // one, or it would never show.
            resss.AddState(new[] { Android.Resource.Attribute.StatePressed }, innerBg);
            resss.AddState(new int[] { }, outerBg);
            return resss;
        }
        #endregion

        #region Dialogs

        /// <summary>
        /// Falls back to the theme's alert dialog icon attribute.
        /// </summary>
        public static Android.App.AlertDialog GetCustomDialog(Context context, string title, string message, List<string> options, EventHandler<DialogClickEventArgs> handler)
        {
            return GetCustomDialog(context, title, message, options, Android.Resource.Attribute.AlertDialogIcon, handler);
        }
        
        public static Android.App.AlertDialog GetCustomDialog(Context context, string title, string message, List<string> options, int iconResId, EventHandler<DialogClickEventArgs> handler)
        {
            var builder = new Android.App.AlertDialog.Builder(context);
            // The value goes to SetIconAttribute, so it is resolved as a theme attribute rather
            // than used directly as a drawable.
            builder.SetIconAttribute(iconResId);
            builder.SetTitle(title);
            // Back presses and touches outside the dialog do not dismiss it.
            builder.SetCancelable(false);

            // The options are copied into an array for the adapter; a null list throws here.
            var buttonAdapter = new AlertsButtonAdapter(context, options.ToArray());

            var promptsView = LayoutInflater.From(context).Inflate(Resource.Layout.app_custom_alert, null);
            var titleCompoundView = promptsView.FindViewById<TextView>(Resource.Id.tvAlertTitle);
            if (titleCompoundView != null)
                titleCompoundView.Gravity = GravityFlags.CenterHorizontal;

            var messageTextview = promptsView.FindViewById<TextView>(Resource.Id.tvAlertMessage);
            // An empty or null message keeps the text view but shrinks it to 5 Dps high instead of
            // showing blank text.
            if (string.IsNullOrEmpty(message))
                messageTextview.SetHeight(5.Dps());
            else
                messageTextview.Text = message;

            var optionList = promptsView.FindViewById<ListView>(Resource.Id.lvAlertButtons);
            optionList.Adapter = buttonAdapter;
            optionList.ChoiceMode = ChoiceMode.Single;
            optionList.DividerHeight = 0;
            // The clicked row's position becomes the DialogClickEventArgs value, so it matches the
            // option's index in the options list. The sender from the list's click event is passed
            // through unchanged.
            optionList.ItemClick += (e, a) =>
            {
                handler(e, new DialogClickEventArgs(a.Position));
            };
            // A transparent selector hides the default row highlight on touch.
            optionList.Selector = new ColorDrawable(Color.Transparent);
            builder.SetView(promptsView);

            return builder.Create();
        }

        #endregion
        /// <summary>
        /// Sets the view itself first and then recurses depth first into every child of a
        /// ViewGroup, so nested groups and all their descendants get the same flag.
        /// </summary>
        public static void SetEnabledRecurse(View view, bool enabled)
        {
            view.Enabled = enabled;
            if (view is ViewGroup group)
                for (var i = 0; i < group.ChildCount; i++)
                    SetEnabledRecurse(group.GetChildAt(i), enabled);
        }
    }
}
