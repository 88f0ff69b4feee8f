/*
 * Recalculate evaluates an XPath conditional and stores the result as the answer of each target
 * node in a form instance. Eval runs the expression against the model and rethrows any failure as
 * an XPathException naming the context reference. Apply reads the target node's declared data
 * type, and WrapData turns the raw result into a typed answer object. Apply then hands that answer
 * to FormDef.SetAnswerAndHiddens, along with the expression's own reference when the expression is
 * a plain path.
 */
using System;
using System.Collections.Generic;
using Synotec.Common.Utils;
using NRosa.Xpath;
using NRosa.Core.Model.Data;
using NRosa.Core.Model.Data.Helper;
using NRosa.Core.Model.Instance;
using NRosa.Core.Model.Utils;
using NRosa.Xpath.Expr;

namespace NRosa.Core.Model.Condition
{
    /// <summary>
    /// A Recalculate is a triggerable who's values is
    /// set in the instance after each calculation.
    /// </summary>
    public class Recalculate : Triggerable
    {
        public Recalculate() { }

        public Recalculate(XPathConditional expr, TreeReference contextRef) : base(expr, contextRef)
        {
        }

        /// <summary>
        /// Unlike the two-argument constructor, this one registers the target at construction time
        /// through AddTarget.
        /// </summary>
        public Recalculate(XPathConditional expr, TreeReference target, TreeReference contextRef) : base(expr, contextRef)
        {
            AddTarget(target);
        }

        protected internal override object Eval(FormInstance model, EvaluationContext ec)
        {
            try
            {
                return expr.EvalRaw(model, ec);
            }
            catch (Exception e)
            {
                // The message is printed before the rethrow. The new exception carries only the
                // text, and a null contextRef adds nothing to it because concatenating null yields
                // an empty string.
                Console.WriteLine(e.Message);
                throw new XPathException("Dynamic Value failed on '" + this.contextRef?.ToString() + "'.\n" + e.Message);
            }
        }

        protected internal override void Apply(TreeReference refvar, object result, FormInstance model, FormDef f)
        {
            // The declared type of the node at refvar decides how WrapData interprets the result.
            int type = f.Instance.ResolveReference(refvar).DataType;
            // The third argument is null unless the expression is an XPathPathExpr, in which case
            // it is that path's reference.
            f.SetAnswerAndHiddens(WrapData(result, type, refvar), refvar, (expr?.Expr as XPathPathExpr)?.GetReference(), true);
        }

        /// <summary>
        /// Returning true allows this triggerable to take part in cascading evaluation.
        /// </summary>
        public override bool CanCascade()
        {
            return true;
        }

        /// <summary>
        /// This delegates to the base class, so it stays consistent with Equals, which also falls
        /// back to base equality.
        /// </summary>
        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
        public override bool Equals(object o)
        {
            // A non-Recalculate object never compares equal, even when base equality would accept
            // it.
            return o is Recalculate && (ReferenceEquals(this, o) || base.Equals(o));
        }

        /// <summary>
        /// Take the result of an xpath expression evaluation and create an
        /// Answer data object to it based on the return type of the result
        /// and the suggested type.
        /// </summary>
        /// <param name="val">Whatever object resulted from evaluation of an XPath expression</param>
        /// <param name="dataType">The expected return type for the result. This should be one of the Constants.DATATYPE types</param>
        /// <param name="forRef">Optional. If provided, used to help generation meaningful exceptions</param>
        private static IAnswerData WrapData(object val, int dataType, TreeReference forRef = null)
        {
            // Null, an empty string and NaN all produce a null answer instead of throwing.
            if (val == null) return null;
            if (val is string && ((string)val).Length == 0 ||
                val is double && double.IsNaN((double)val)) return null;

            // Decimal, integer and long fields reject any value whose text fails
            // IsValidPartialDecimal before any conversion happens.
            if (Constants.DATATYPE_DECIMAL == dataType &&
                !NumericValidationHelper.IsValidPartialDecimal(val.ToString()))
            {
                string refTail = forRef != null ? " '" + forRef.GetNameLast() + "'" : string.Empty;
                throw new XPathException($"Could not set decimal field{refTail} to '{val}'");
            }
            if ((Constants.DATATYPE_INTEGER == dataType) || (Constants.DATATYPE_LONG == dataType))
            {
                if (!NumericValidationHelper.IsValidPartialDecimal(val.ToString()))
                {
                    string refTail = forRef != null ? " '" + forRef.GetNameLast() + "'" : string.Empty;
                    throw new XPathException($"Could not set integer field{refTail} to '{val}'");
                }
            }
            //Integral values are converted to a double, since a number is more
            //likely meant as a double than as an int
            if (val is short || val is long || val is int) {
                // After this step, every short, int or long result takes the double paths below,
                // so 5 becomes 5.0.
                val = Convert.ToDouble(val);
            }

            // The branches test the declared type first, and the runtime type of val only
            // afterwards. A choice field therefore always gets its value as invariant-culture
            // text.
            if (Constants.DATATYPE_CHOICE == dataType)
            {
                //Singleselect is basically the text of the select
                return new SelectOneData(new Selection(Convert.ToString(val, System.Globalization.CultureInfo.InvariantCulture)));
            }
            else if (Constants.DATATYPE_CHOICE_LIST == dataType)
            {
                //multiselect is pipe separated choice names
                string value = val as string;
                // For example, "a|b" yields two selections, "a" and "b".
                string[] selections = SharedUtils.HasValue(value) ? value.Split('|') : new string[0];
                List<Selection> selectionObjects = new List<Selection>();
                foreach (string selection in selections)
                {
                    selectionObjects.Add(new Selection(selection));
                }
                return new SelectMultiData(selectionObjects);
            }
            else if (Constants.DATATYPE_DATE == dataType && val is string)
            {
                // The date, time and date-time branches are taken only for string values. A
                // DateTime value for these types falls through to the DateTime branch further
                // down.
                DateTime? d = DateHelper.ParseDate((string)val);
                if (d == null || !d.HasValue)
                {
                    string refTail = forRef != null ? " for field '" + forRef.GetNameLast() + "'" : string.Empty;
                    throw new XPathException($"Could not calculate Date{refTail} from '{val}'");
                }

                return new DateData(d.Value);
            }
            else if (Constants.DATATYPE_TIME == dataType && val is string)
            {
                DateTime? d = DateHelper.ParseTime((string)val);
                if (d == null || !d.HasValue)
                {
                    string refTail = forRef != null ? " for field '" + forRef.GetNameLast() + "'" : string.Empty;
                    throw new XPathException($"Could not calculate Time{refTail} from '{val}'");
                }
                return new TimeData(d.Value);
            }
            else if (Constants.DATATYPE_DATE_TIME == dataType && val is string)
            {
                DateTime? d = DateHelper.ParseDateTime((string)val);
                if (d == null || !d.HasValue)
                {
                    string refTail = forRef != null ? " for field '" + forRef.GetNameLast() + "'" : string.Empty;
                    throw new XPathException($"Could not calculate Date&Time{refTail} from '{val}'");
                }
                return new DateTimeData(d.Value);
            }
            else if (Constants.DATATYPE_BOOLEAN == dataType || val is bool)
            {
                // This branch also catches a bool result for a field of any type not handled
                // above, so a string field can receive BooleanData.
                bool outcome;
                if (val is bool)
                {
                    outcome = (bool)val;
                }
                else if (val is double)
                {
                    double number = (double)val;
                    // Any magnitude at or below 1e-12 counts as false. For example, 1e-13 gives
                    // false and 0.5 gives true.
                    outcome = Math.Abs(number) > 0.000000000001 && !Double.IsNaN(number);
                }
                else if (val is string)
                {
                    // Only the length matters, so the string "false" gives true.
                    outcome = ((string)val).Length > 0;
                }
                else
                {
                    string refTail = forRef != null ? " '" + forRef.GetNameLast() + "'" : string.Empty;
                    throw new XPathException("Unrecognized data value for true/false field" + refTail);
                }
                return new BooleanData(outcome);
            }
            else if (Constants.DATATYPE_GEOPOINT == dataType)
            {
                string value = val as string;
                // The null check tests val, while FromString receives the result of the string
                // cast.
                return val != null ? GeoPointData.FromString(value) : new GeoPointData();
            }
            else if (val is double)
            {
                double xfdouble = (double)val;
                if ((Constants.DATATYPE_INTEGER == dataType) || (Constants.DATATYPE_LONG == dataType))
                {
                    // The cast truncates toward zero. Once past the check at the top, 3.7 becomes
                    // 3 and -3.7 becomes -3.
                    return new IntegerData((Int64)xfdouble);
                }
                else
                {
                    return new DecimalData((Double)xfdouble);
                }
            }
            else if (val is String)
            {
                return new StringData((string)val);
            }
            else if (val is DateTime)
            {
                // When the field type is neither date-time nor time, a DateTime result defaults to
                // DateData.
                if (dataType == Constants.DATATYPE_DATE_TIME)
                {
                    return new DateTimeData((DateTime)val);
                }
                else if (dataType == Constants.DATATYPE_TIME)
                {
                    return new TimeData((DateTime)val);
                }
                else
                {
                    return new DateData((DateTime)val);
                }
            }
            else if ((val is List<string>) || (val is List<double>))
            {
                // List results are refused with a hint to convert them to text first.
                string refTail = forRef != null ? " '" + forRef.GetNameLast() + "'" : string.Empty;
                throw new XPathException("List values/result cannot be assigned to field" + refTail +
                    ". Use a function like STRING() to convert to text");
            }
            // Any other runtime type ends here. The message names the type after passing it
            // through StripSynotecMentions.
            throw new XPathException("Unrecognized data type: " + SharedUtils.StripSynotecMentions(val.GetType().Name));
        }
    }
}
