using System.Globalization;
using System.IO;
using NRosa.Core.Model.Condition;
using NRosa.Core.Model.Instance;
using NRosa.Core.Model.Utils;
using NRosa.Core.Util.Externalizable;
using Synotec.Common.Utils;

namespace NRosa.Xpath.Expr
{
    /// <summary>
    /// An operator with two operands. Op holds one of the operator codes of the subclass. Both
    /// operands are evaluated by the subclass; the helpers here give the value rules shared by
    /// the comparisons.
    /// </summary>
    public abstract class XPathBinaryOpExpr : XPathOpExpr
    {
        public int Op { get; set; }
        public XPathExpression Left { get; set; }
        public XPathExpression Right { get; set; }

        protected XPathBinaryOpExpr()
        {
        }

        protected XPathBinaryOpExpr(int op, XPathExpression left, XPathExpression right)
        {
            Op = op;
            Left = left;
            Right = right;
        }

        /// <summary>
        /// The operator as written, for ToString.
        /// </summary>
        protected abstract string OpName();

        public override string ToString()
        {
            return "{binop-expr:" + OpName() + "," + Left + "," + Right + "}";
        }

        public override int GetHashCode()
        {
            return ToString().GetHashCode();
        }

        public override bool Equals(object o)
        {
            return o != null && o.GetType() == GetType()
                && o is XPathBinaryOpExpr b && Op == b.Op && Equals(Left, b.Left) && Equals(Right, b.Right);
        }

        public override void ReadExternal(BinaryReader dataIn, PrototypeFactory pf)
        {
            Op = dataIn.ReadInt32();
            var v = (List<object>)ExtUtil.Read(dataIn, new ExtWrapListPoly(), pf);
            Left = (XPathExpression)v[0];
            Right = (XPathExpression)v[1];
        }

        public override void WriteExternal(BinaryWriter dataOut)
        {
            dataOut.Write(Op);
            ExtUtil.Write(dataOut, new ExtWrapListPoly(new List<object> { Left, Right }));
        }

        internal override void CollectTriggers(TreeReference contextRef, TreeReference currentRef, FormInstance model, List<TreeReference> triggers)
        {
            Left.CollectTriggers(contextRef, currentRef, model, triggers);
            Right.CollectTriggers(contextRef, currentRef, model, triggers);
        }

        /// <summary>
        /// The values an operand stands for in a comparison: one per node of a nodeset (an empty
        /// nodeset stands for the empty string, as Unpack gives), or the value itself.
        /// </summary>
        protected static object[] ComparisonValues(object o)
        {
            if (o is XPathNodeset ns)
            {
                return ns.Nodes.Count > 1 ? ns.ToArgList() : new[] { ns.Unpack() };
            }

            return new[] { o };
        }

        /// <summary>
        /// XPath equality of two single values: booleans if either is a boolean, numbers if
        /// either is a number (text that is not a number compares as text), dates if either is a
        /// date and the other reads as one, text otherwise.
        /// </summary>
        protected static bool ValuesEqual(object a, object b)
        {
            if (a is bool || b is bool)
            {
                return XPathFuncExpr.ToBoolean(a) == XPathFuncExpr.ToBoolean(b);
            }

            if (IsNumber(a) || IsNumber(b))
            {
                var other = IsNumber(a) ? b : a;
                if (other is string s && s.Length > 0 && !IsNumericText(s))
                {
                    return XPathFuncExpr.ToString(a) == XPathFuncExpr.ToString(b);
                }

                return XPathFuncExpr.ToNumeric(a) == XPathFuncExpr.ToNumeric(b);
            }

            if (a is DateTime || b is DateTime)
            {
                var da = AsDate(a);
                var db = AsDate(b);
                if (da.HasValue && db.HasValue)
                {
                    return XPathFuncExpr.ToNumeric(da.Value) == XPathFuncExpr.ToNumeric(db.Value);
                }
            }

            return XPathFuncExpr.ToString(a) == XPathFuncExpr.ToString(b);
        }

        /// <summary>
        /// Orders two single values as numbers (XPath relational rule), reading text as a date
        /// when the other side is a date, or when both sides are texts that read as dates but not
        /// as numbers. Returns a negative, zero or positive number, or NaN when either side is
        /// NaN.
        /// </summary>
        protected static double CompareValues(object a, object b)
        {
            if (a is DateTime || b is DateTime
                || (a is string sa && b is string sb && !IsNumericText(sa) && !IsNumericText(sb)))
            {
                var da = AsDate(a);
                var db = AsDate(b);
                if (da.HasValue && db.HasValue)
                {
                    return XPathFuncExpr.ToNumeric(da.Value) - XPathFuncExpr.ToNumeric(db.Value);
                }
            }

            return XPathFuncExpr.ToNumeric(a) - XPathFuncExpr.ToNumeric(b);
        }

        private static bool IsNumber(object o)
        {
            return o is double || o is int || o is long || o is float || o is decimal;
        }

        private static bool IsNumericText(string s)
        {
            return double.TryParse(s, NumberStyles.Float, SharedUtils.FormatCulture, out _);
        }

        /// <summary>
        /// A date value, or non-empty text that parses as a date; otherwise null.
        /// </summary>
        private static DateTime? AsDate(object o)
        {
            if (o is DateTime d)
            {
                return d;
            }

            if (o is string s && s.Trim().Length > 0)
            {
                try
                {
                    return DateHelper.ParseDateTime(s.Trim());
                }
                catch (Exception)
                {
                    return null;
                }
            }

            return null;
        }
    }
}
