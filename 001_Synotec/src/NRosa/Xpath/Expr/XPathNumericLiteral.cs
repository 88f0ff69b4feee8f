/*
 * Holds a constant double. Evaluation ignores the model and the context, and the value is written
 * and read as a raw 8-byte double, so the serialized form keeps it exactly.
 */
using System.Globalization;
using System.IO;
using NRosa.Core.Model.Condition;
using NRosa.Core.Model.Instance;
using NRosa.Core.Util.Externalizable;

namespace NRosa.Xpath.Expr
{
    /// <summary>
    /// A number written in an expression; it evaluates to a double.
    /// </summary>
    public class XPathNumericLiteral : XPathExpression
    {
        public double D { get; set; }

        public XPathNumericLiteral()
        {
        }

        public XPathNumericLiteral(double d)
        {
            D = d;
        }

        public override object Eval(FormInstance model, EvaluationContext evalContext)
        {
            return D;
        }

        public override string ToString()
        {
            // The invariant culture prints 1.5 as "1.5" whatever the device's locale is.
            return "{num:" + D.ToString(CultureInfo.InvariantCulture) + "}";
        }

        public override int GetHashCode()
        {
            return D.GetHashCode();
        }

        public override bool Equals(object o)
        {
            // double.Equals treats NaN as equal to NaN, unlike ==, so it stays consistent with
            // GetHashCode.
            return o is XPathNumericLiteral n && D.Equals(n.D);
        }

        public override void ReadExternal(BinaryReader dataIn, PrototypeFactory pf)
        {
            D = dataIn.ReadDouble();
        }

        public override void WriteExternal(BinaryWriter dataOut)
        {
            dataOut.Write(D);
        }
    }
}
