/*
 * Wraps an untyped value in the matching IAnswerData type by testing its runtime type in order:
 * string, DateTime, int or long, double, List<object> of selections, and existing IAnswerData. Any
 * other type becomes StringData of its ToString text.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using NRosa.Core.Model.Data;
using NRosa.Core.Model.Data.Helper;

namespace NRosa.Core.Model.Utils
{
    public class PreloadUtils
    {
        public static IAnswerData WrapIndeterminedObject(object o)
        {
            if (o == null) { return null; }
            if (o is string)
            {
                return new StringData((string)o);
            }
            else if (o is DateTime)
            {
                return new DateData((DateTime)o);
            }
            else if (o is int || o is long)
            {
                // Both int and long are widened to long for IntegerData.
                return new IntegerData(Convert.ToInt64(o));
            }
            else if (o is double)
            {
                return new DecimalData((double)o);
            }
            else if (o is List<object>)
            {
                //unsure of cardinality here but if no string processing happened, 
                //assume a list of selections (as when loading saved instance path)
                return new SelectMultiData(((List<object>)o).Cast<Selection>().ToList());
            }
            else if (o is IAnswerData)
            {
                // A value that is already answer data is returned unwrapped.
                return (IAnswerData)o;
            }
            // Types not listed above, such as float or decimal, end up as plain text.
            return new StringData(o.ToString());
        }
    }
}
