/*
 * Android side of VNumericTextBox: after the base has had its turn, MaxDecimalFragments is applied
 * to the native EditText as an InputFilterNumeric input filter.
 */
using System.Linq;
using System.Runtime.CompilerServices;
using Android.OS;
using Android.Text;
using Android.Text.Method;
using Android.Views.InputMethods;
using Android.Widget;
using SyneLix.Utils;
using static Android.Views.View;

namespace Synotec.Mobile.UI;

public partial class VNumericTextBox
{
    public override bool SetNativeProperty([CallerMemberName] string propertyName = "")
    {
        if (base.SetNativeProperty(propertyName))
            return true;

        if (NativeView is not EditText nv)
            return false;

        switch (propertyName)
        {
            case nameof(MaxDecimalFragments):
                var filter = nv.GetFilters()?.FirstOrDefault(f => f is InputFilterNumeric) as InputFilterNumeric;
                // If an InputFilterNumeric with the wanted decimal places is already there, the
                // filters are left alone. Otherwise a new filter goes to FiltersAddOrUpdate.
                if (filter?.DecimalPlaces == MaxDecimalFragments) return true;

                VUtils.FiltersAddOrUpdate(nv, new InputFilterNumeric(MaxDecimalFragments));
                return true;
        }

        return false;
    }
}
