/*
 * Password text box that changes how VTextBox sets up the native EditText. Changes to the input
 * format or to predictive spelling set a masked password input instead. Changes to the line counts
 * are ignored, and every other property goes to the base.
 */
using Android.Text;
using Android.Text.Method;
using Android.Views.InputMethods;
using Android.Widget;
using Synotec.Common.Utils;
using System.Runtime.CompilerServices;
using Android.Graphics;

namespace Synotec.Mobile.UI;

public class VPasswordBox : VTextBox
{
    public override bool SetNativeProperty([CallerMemberName] string propertyName = "")
    {
        // These names are checked before the base, so the base never applies its own input type.
        // The visible-password variation is combined with PasswordTransformationMethod, which
        // masks the characters, and the default typeface is restored.
        if (propertyName.In(nameof(InputFormat), nameof(DisablePredictiveSpelling)))
        {
            if (NativeView is EditText nv)
            {
                nv.InputType = Android.Text.InputTypes.ClassText | Android.Text.InputTypes.TextVariationVisiblePassword;
                nv.Typeface = Typeface.Default;
                nv.TransformationMethod = PasswordTransformationMethod.Instance;
                return true;
            }
        }

        // These are reported as handled without touching the native view, so the base line
        // settings never apply.
        if (propertyName.In(nameof(MaxLines), nameof(MinLines)))
            return true;

        if (base.SetNativeProperty(propertyName))
            return true;

        return false;
    }

    /// <summary>
    /// Initializes a new instance of the VPasswordBox class.
    /// </summary>
    public VPasswordBox() : base()
    {
    }

    /// <summary>
    /// Initializes a new instance of the VPasswordBox class.
    /// </summary>
    /// <param name="name"></param>
    public VPasswordBox(string name) : this()
    {
        Name = name;
    }


}
