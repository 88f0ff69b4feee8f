using System;
using System.Linq;
using Android.Graphics;
using Android.OS;
using Android.Text;
using Android.Views;
using Android.Widget;
using SyneLix.Utils;

namespace Synotec.Mobile.UI
{
    /// <summary>
    /// The Android half: the UI thread, native views and the mapping of element values to
    /// native ones.
    /// </summary>
    public static partial class VUtils
    {
        public static bool CurrentThreadIsUi => Looper.MainLooper.IsCurrentThread;

        /// <summary>
        /// Native views may only be touched on the UI thread.
        /// </summary>
        public static void EnsureOnUiThread()
        {
            if (!CurrentThreadIsUi)
                throw new InvalidOperationException("Native views must be used on the UI thread.");
        }

        /// <summary>
        /// One line about a native view for element tree dumps, e.g.
        /// "FrameLayout #12 {0,0,1080,150}".
        /// </summary>
        public static string DumpNative(View view)
        {
            if (view == null)
                return "null";
            var id = view.Id != View.NoId ? $" #{view.Id}" : string.Empty;
            var visibility = view.Visibility != ViewStates.Visible ? $" v:{view.Visibility}" : string.Empty;
            var text = view is TextView tv && !string.IsNullOrEmpty(tv.Text) ? $" t:{tv.Text}" : string.Empty;
            var children = view is ViewGroup group ? $" c:{group.ChildCount}" : string.Empty;
            return $"{view.GetType().Name}{id} {{{view.Left},{view.Top},{view.Width},{view.Height}}}{visibility}{children}{text}";
        }

        /// <summary>
        /// A hidden element takes no room, so it is Gone rather than Invisible.
        /// </summary>
        public static ViewStates Visibility(bool visible) => visible ? ViewStates.Visible : ViewStates.Gone;

        public static void ApplyFontStyle(this TextView textView, FontStyle fontStyle)
        {
            switch (fontStyle)
            {
                case FontStyle.Bold:
                    textView.SetTypeface(Typeface.Default, TypefaceStyle.Bold);
                    break;
                case FontStyle.Italic:
                    textView.SetTypeface(Typeface.Default, TypefaceStyle.Italic);
                    break;
                default:
                    textView.SetTypeface(Typeface.Default, TypefaceStyle.Normal);
                    break;
            }
        }

        /// <summary>
        /// Replaces the filter of the same kind, or adds the filter when there is none.
        /// </summary>
        public static void FiltersAddOrUpdate(this EditText editText, IInputFilter filter)
        {
            var filters = editText.GetFilters().Where(f => f.GetType() != filter.GetType()).ToList();
            filters.Add(filter);
            editText.SetFilters(filters.ToArray());
        }

        public static void FiltersRemove(this EditText editText, Type filterType)
        {
            editText.SetFilters(editText.GetFilters().Where(f => !filterType.IsInstanceOfType(f)).ToArray());
        }

        public static InputTypes ToInputType(this InputFormat inputFormat)
        {
            switch (inputFormat)
            {
                case InputFormat.Integer:
                    return InputTypes.ClassNumber | InputTypes.NumberFlagSigned;
                case InputFormat.Decimal:
                    return InputTypes.ClassNumber | InputTypes.NumberFlagSigned | InputTypes.NumberFlagDecimal;
                case InputFormat.PinNumber:
                    return InputTypes.ClassNumber | InputTypes.NumberVariationPassword;
                case InputFormat.EmailAddress:
                case InputFormat.ListOfEmails:
                    return InputTypes.ClassText | InputTypes.TextVariationEmailAddress;
                case InputFormat.LocalPhone:
                case InputFormat.InternationalPhone:
                    return InputTypes.ClassPhone;
                case InputFormat.WebAddress:
                    return InputTypes.ClassText | InputTypes.TextVariationUri;
                default:
                    return InputTypes.ClassText | InputTypes.TextFlagCapSentences;
            }
        }

        /// <summary>
        /// Number formats accept only what makes a number: whole numbers for Integer and
        /// PinNumber; a decimal box keeps the decimal places it already allows. Other formats
        /// take any key.
        /// </summary>
        public static void SetKeyListenerForInputFormat(this EditText editText, InputFormat inputFormat)
        {
            switch (inputFormat)
            {
                case InputFormat.Integer:
                case InputFormat.PinNumber:
                    editText.FiltersAddOrUpdate(new InputFilterNumeric(0));
                    break;
                case InputFormat.Decimal:
                    if (!editText.GetFilters().Any(f => f is InputFilterNumeric))
                        editText.FiltersAddOrUpdate(new InputFilterNumeric(InputFilterNumeric.AnyDecimalPlaces));
                    break;
                default:
                    editText.FiltersRemove(typeof(InputFilterNumeric));
                    break;
            }
        }

        public static TextAlignment ToAlignment(this Align align)
        {
            switch (align)
            {
                case Align.Middle:
                    return TextAlignment.Center;
                case Align.Right:
                    return TextAlignment.ViewEnd;
                default:
                    return TextAlignment.ViewStart;
            }
        }

        public static GravityFlags ToGravityAlign(this Align align)
        {
            switch (align)
            {
                case Align.Middle:
                    return GravityFlags.CenterHorizontal | GravityFlags.CenterVertical;
                case Align.Right:
                    return GravityFlags.Right | GravityFlags.CenterVertical;
                default:
                    return GravityFlags.Left | GravityFlags.CenterVertical;
            }
        }

        public static TextUtils.TruncateAt ToTruncateAt(this Trimming trimming) => TextUtils.TruncateAt.End;

        /// <summary>
        /// Runs the action with the value, e.g. to use a value made in an expression.
        /// </summary>
        public static void Let<T>(this T value, Action<T> action) => action(value);
    }
}
