/*
 * Evaluates spreadsheet-style financial functions by matching the expression's function name
 * against a fixed set of names and forwarding the converted arguments to the matching static
 * method on Financial. Arguments arrive as an untyped array and are read by position. Numeric
 * slots go through ToNumeric, dates through ParseDateTime, day-count and frequency codes through
 * Enum.Parse, and list arguments are split from comma-separated strings. The Financial result is
 * returned boxed as object, and null means either no arguments or an unrecognised name.
 */
using Synotec.Common;
using Synotec.Common.FormulaFunctions;
using Synotec.Common.Utils;
using NRosa.Core;
using NRosa.Core.Model;
using NRosa.Core.Model.Instance;
using NRosa.Core.Model.Utils;
using NRosa.Xpath;
using System;
using System.Linq;
using static System.Net.Mime.MediaTypeNames;
using System.Xml.XPath;


namespace NRosa.Xpath.Expr
{
  public partial class XPathFuncExpr : XPathExpression
  {
    #region methods

    /// <summary>
    /// Each branch reads only the argument positions its Financial method needs, so the same slot
    /// can be a number in one function and a date or enum string in another; when adding a
    /// function, check its argument layout against the positions used here.
    /// </summary>
    public static object ExcelFinancialFunction(XPathFuncExpr expr, object[] vals)
    {
      // An empty or null argument list returns null before FnName is read, so even a known name
      // called with no arguments yields null instead of failing.
      if (vals == null || vals.Length == 0)
        return null;

      var name = expr.FnName;
      // The first six slots are converted eagerly on every call, even in branches that treat them
      // as dates or lists; those branches simply ignore the numeric value. Missing trailing slots
      // become 0, so an omitted numeric argument is passed on as 0 and is not rejected.
      var val0 = ToNumeric(vals[0]);
      var val1 = vals.Length > 1 ? ToNumeric(vals[1]) : 0;
      var val2 = vals.Length > 2 ? ToNumeric(vals[2]) : 0;
      var val3 = vals.Length > 3 ? ToNumeric(vals[3]) : 0;
      var val4 = vals.Length > 4 ? ToNumeric(vals[4]) : 0;
      var val5 = vals.Length > 5 ? ToNumeric(vals[5]) : 0;

      if (name.FastEqualsIgnoreCase("PV"))
      {
        // Only an exact 1 selects timing value 1; any other number, such as 0, 2, 0.5 or an
        // omitted argument, maps to 0. For example, PV(0.05, 10, -100, 0, 1) gives val4 = 1 and so
        // timing 1.
        var paymentDue = (PaymentDue)((val4 == 1) ? 1 : 0);
        return Financial.Pv(val0, val1, val2, val3, paymentDue);
      }
      else if (name.FastEqualsIgnoreCase("FV"))
      {
        var paymentDue = (PaymentDue)((val4 == 1) ? 1 : 0);
        return Financial.Fv(val0, val1, val2, val3, paymentDue);
      }
      else if (name.FastEqualsIgnoreCase("PMT"))
      {
        var paymentDue = (PaymentDue)((val4 == 1) ? 1 : 0);
        return Financial.Pmt(val0, val1, val2, val3, paymentDue);
      }
      else if (name.FastEqualsIgnoreCase("NPER"))
      {
        var paymentDue = (PaymentDue)((val4 == 1) ? 1 : 0);
        return Financial.NPer(val0, val1, val2, val3, paymentDue);
      }
      else if (name.FastEqualsIgnoreCase("IPMT"))
      {
        // For the four per-period and cumulative payment functions, five numeric arguments come
        // before the timing flag, so it is read from val5 instead of val4.
        var paymentDue = (PaymentDue)((val5 == 1) ? 1 : 0);
        return Financial.IPmt(val0, val1, val2, val3, val4, paymentDue);
      }
      else if (name.FastEqualsIgnoreCase("PPMT"))
      {
        var paymentDue = (PaymentDue)((val5 == 1) ? 1 : 0);
        return Financial.PPmt(val0, val1, val2, val3, val4, paymentDue);
      }
      else if (name.FastEqualsIgnoreCase("CUMIPMT"))
      {
        var paymentDue = (PaymentDue)((val5 == 1) ? 1 : 0);
        return Financial.CumIPmt(val0, val1, val2, val3, val4, paymentDue);
      }
      else if (name.FastEqualsIgnoreCase("CUMPRINC"))
      {
        var paymentDue = (PaymentDue)((val5 == 1) ? 1 : 0);
        return Financial.CumPrinc(val0, val1, val2, val3, val4, paymentDue);
      }
      else if (name.FastEqualsIgnoreCase("ISPMT"))
      {
        // ISPMT takes exactly four numbers and has no timing flag.
        return Financial.ISPmt(val0, val1, val2, val3);
      }
      else if (name.FastEqualsIgnoreCase("FVSCHEDULE"))
      {
        // List arguments arrive as one comma-separated string, e.g. "1.1,1.2" becomes 1.1 and 1.2.
        // double.Parse uses the current culture, and Select is lazy, so a malformed entry only
        // throws once Financial enumerates the sequence. A non-string slot becomes null through
        // the as cast, and Split then throws.
        var vals2 = (vals[1] as string).Split(',').Select(s => double.Parse(s));
        return Financial.FvSchedule(val0, vals2);
      }
      else if (name.FastEqualsIgnoreCase("IRR"))
      {
        var vals2 = (vals[0] as string).Split(',').Select(s => double.Parse(s));
        // The guess is passed only when a second argument exists. Otherwise the single-argument
        // overload is called, so an omitted guess does not become 0.
        return vals.Length > 1 ? Financial.Irr(vals2, val1) : Financial.Irr(vals2);
      }
      else if (name.FastEqualsIgnoreCase("NPV"))
      {
        var vals2 = (vals[1] as string).Split(',').Select(s => double.Parse(s));
        return Financial.Npv(val0, vals2);
      }
      else if (name.FastEqualsIgnoreCase("MIRR"))
      {
        var vals2 = (vals[0] as string).Split(',').Select(s => double.Parse(s));
        return Financial.Mirr(vals2, val1, val2);
      }
      else if (name.FastEqualsIgnoreCase("XIRR"))
      {
        // XIRR pairs a comma-separated value list from the first slot with a comma-separated date
        // list from the second; entries are matched by position.
        var vals1 = (vals[0] as string).Split(',').Select(s => double.Parse(s));
        // Each date entry goes through ParseDateTime and .Value, so every entry must yield a date.
        // As with the values, this happens lazily inside the Financial call.
        var vals2 = (vals[1] as string).Split(',').Select(s => s.ParseDateTime().Value);
        // The optional guess sits in the third slot, and the overload is chosen by argument count,
        // not by val2 being non-zero.
        return vals.Length > 2 ? Financial.XIrr(vals1, vals2, val2) : Financial.XIrr(vals1, vals2);
      }
      else if (name.FastEqualsIgnoreCase("DB"))
      {
        // The optional fifth argument is detected by count, so passing an explicit 0 still uses
        // the five-argument overload, while omitting it uses Financial's own default.
        return vals.Length > 4 ? Financial.Db(val0, val1, val2, val3, val4) : Financial.Db(val0, val1, val2, val3);
      }
      else if (name.FastEqualsIgnoreCase("SLN"))
      {
        return Financial.Sln(val0, val1, val2);
      }
      else if (name.FastEqualsIgnoreCase("SYD"))
      {
        return Financial.Syd(val0, val1, val2, val3);
      }
      else if (name.FastEqualsIgnoreCase("DDB"))
      {
        // Same count-based choice as DB: a fifth argument, even 0, selects the longer overload.
        return vals.Length > 4 ? Financial.Ddb(val0, val1, val2, val3, val4) : Financial.Ddb(val0, val1, val2, val3);
      }
      else if (name.FastEqualsIgnoreCase("VDB"))
      {
        // The sixth argument is optional and detected by count; val5 would otherwise be 0.
        return vals.Length > 5 ? Financial.Vdb(val0, val1, val2, val3, val4, val5) : Financial.Vdb(val0, val1, val2, val3, val4);
      }
      else if (name.FastEqualsIgnoreCase("AMORLINC"))
      {
        // AMORLINC mixes kinds by slot: a number in the first, dates in the second and third,
        // numbers in the fourth to sixth, and a day-count name in the seventh. At least seven
        // arguments are required, or indexing throws.
        var date1 = (vals[1] as string).ParseDateTime().Value;
        var date2 = (vals[2] as string).ParseDateTime().Value;
        // Enum.Parse accepts a member name or a numeric string and is case-sensitive by default; a
        // null slot from a non-string value makes it throw.
        var convention = (DayCountBasis)Enum.Parse(typeof(DayCountBasis), vals[6] as string);
        return Financial.AmorLinc(val0, date1, date2, val3, val4, val5, convention);
      }
      else if (name.FastEqualsIgnoreCase("AMORDEGRC"))
      {
        var date1 = (vals[1] as string).ParseDateTime().Value;
        var date2 = (vals[2] as string).ParseDateTime().Value;
        var convention = (DayCountBasis)Enum.Parse(typeof(DayCountBasis), vals[6] as string);
        // AMORDEGRC adds an eighth argument, converted with ToBoolean and passed as the last
        // parameter.
        return Financial.AmorDegrc(val0, date1, date2, val3, val4, val5, convention, ToBoolean(vals[7]));
      }
      else if (name.FastEqualsIgnoreCase("COUPDAYS"))
      {
        // All six coupon functions share one layout: settlement-style date, maturity-style date,
        // frequency code and day-count code, all read from string slots zero to three.
        var date1 = (vals[0] as string).ParseDateTime().Value;
        var date2 = (vals[1] as string).ParseDateTime().Value;
        var frequency = (Frequency)Enum.Parse(typeof(Frequency), vals[2] as string);
        var convention = (DayCountBasis)Enum.Parse(typeof(DayCountBasis), vals[3] as string);
        return Financial.CoupDays(date1, date2, frequency, convention);
      }
      else if (name.FastEqualsIgnoreCase("COUPDAYSBS"))
      {
        var date1 = (vals[0] as string).ParseDateTime().Value;
        var date2 = (vals[1] as string).ParseDateTime().Value;
        var frequency = (Frequency)Enum.Parse(typeof(Frequency), vals[2] as string);
        var convention = (DayCountBasis)Enum.Parse(typeof(DayCountBasis), vals[3] as string);
        return Financial.CoupDaysBS(date1, date2, frequency, convention);
      }
      else if (name.FastEqualsIgnoreCase("COUPDAYSNC"))
      {
        var date1 = (vals[0] as string).ParseDateTime().Value;
        var date2 = (vals[1] as string).ParseDateTime().Value;
        var frequency = (Frequency)Enum.Parse(typeof(Frequency), vals[2] as string);
        var convention = (DayCountBasis)Enum.Parse(typeof(DayCountBasis), vals[3] as string);
        return Financial.CoupDaysNC(date1, date2, frequency, convention);
      }
      else if (name.FastEqualsIgnoreCase("COUPNUM"))
      {
        var date1 = (vals[0] as string).ParseDateTime().Value;
        var date2 = (vals[1] as string).ParseDateTime().Value;
        var frequency = (Frequency)Enum.Parse(typeof(Frequency), vals[2] as string);
        var convention = (DayCountBasis)Enum.Parse(typeof(DayCountBasis), vals[3] as string);
        return Financial.CoupNum(date1, date2, frequency, convention);
      }
      else if (name.FastEqualsIgnoreCase("COUPPCD"))
      {
        var date1 = (vals[0] as string).ParseDateTime().Value;
        var date2 = (vals[1] as string).ParseDateTime().Value;
        var frequency = (Frequency)Enum.Parse(typeof(Frequency), vals[2] as string);
        var convention = (DayCountBasis)Enum.Parse(typeof(DayCountBasis), vals[3] as string);
        return Financial.CoupPCD(date1, date2, frequency, convention);
      }
      else if (name.FastEqualsIgnoreCase("COUPNCD"))
      {
        var date1 = (vals[0] as string).ParseDateTime().Value;
        var date2 = (vals[1] as string).ParseDateTime().Value;
        var frequency = (Frequency)Enum.Parse(typeof(Frequency), vals[2] as string);
        var convention = (DayCountBasis)Enum.Parse(typeof(DayCountBasis), vals[3] as string);
        return Financial.CoupNCD(date1, date2, frequency, convention);
      }
      else if (name.FastEqualsIgnoreCase("ACCRINTM"))
      {
        // ACCRINTM uses numeric slots two and three between the dates and the day-count code in
        // slot four; val2 and val3 were already converted at the top.
        var date1 = (vals[0] as string).ParseDateTime().Value;
        var date2 = (vals[1] as string).ParseDateTime().Value;
        var convention = (DayCountBasis)Enum.Parse(typeof(DayCountBasis), vals[4] as string);
        return Financial.AccrIntM(date1, date2, val2, val3, convention);
      }
      else if (name.FastEqualsIgnoreCase("ACCRINT"))
      {
        // ACCRINT takes three dates, numbers in slots three and four, frequency in slot five and
        // day-count in slot six. The two enums are parsed in reverse slot order, which has no
        // effect since they are independent.
        var date1 = (vals[0] as string).ParseDateTime().Value;
        var date2 = (vals[1] as string).ParseDateTime().Value;
        var date3 = (vals[2] as string).ParseDateTime().Value;
        var convention = (DayCountBasis)Enum.Parse(typeof(DayCountBasis), vals[6] as string);
        var frequency = (Frequency)Enum.Parse(typeof(Frequency), vals[5] as string);
        return Financial.AccrInt(date1, date2, date3, val3, val4, frequency, convention);
      }
      else if (name.FastEqualsIgnoreCase("PRICE"))
      {
        // PRICE has numbers in slots two to four between the two dates and the frequency and
        // day-count codes in slots five and six.
        var date1 = (vals[0] as string).ParseDateTime().Value;
        var date2 = (vals[1] as string).ParseDateTime().Value;
        var frequency = (Frequency)Enum.Parse(typeof(Frequency), vals[5] as string);
        var convention = (DayCountBasis)Enum.Parse(typeof(DayCountBasis), vals[6] as string);
        return Financial.Price(date1, date2, val2, val3, val4, frequency, convention);
      }
      else if (name.FastEqualsIgnoreCase("PRICEMAT"))
      {
        // PRICEMAT and YIELDMAT read three dates, numbers in slots three and four, and the
        // day-count code in slot five.
        var date1 = (vals[0] as string).ParseDateTime().Value;
        var date2 = (vals[1] as string).ParseDateTime().Value;
        var date3 = (vals[2] as string).ParseDateTime().Value;
        var convention = (DayCountBasis)Enum.Parse(typeof(DayCountBasis), vals[5] as string);
        return Financial.PriceMat(date1, date2, date3, val3, val4, convention);
      }
      else if (name.FastEqualsIgnoreCase("YIELDMAT"))
      {
        var date1 = (vals[0] as string).ParseDateTime().Value;
        var date2 = (vals[1] as string).ParseDateTime().Value;
        var date3 = (vals[2] as string).ParseDateTime().Value;
        var convention = (DayCountBasis)Enum.Parse(typeof(DayCountBasis), vals[5] as string);
        return Financial.YieldMat(date1, date2, date3, val3, val4, convention);
      }
      else if (name.FastEqualsIgnoreCase("YEARFRAC"))
      {
        // YEARFRAC needs only two dates and a day-count code, with no numeric slots.
        var date1 = (vals[0] as string).ParseDateTime().Value;
        var date2 = (vals[1] as string).ParseDateTime().Value;
        var convention = (DayCountBasis)Enum.Parse(typeof(DayCountBasis), vals[2] as string);
        return Financial.YearFrac(date1, date2, convention);
      }
      else if (name.FastEqualsIgnoreCase("INTRATE"))
      {
        // INTRATE, RECEIVED, DISC, PRICEDISC and YIELDDISC share a layout: two dates, two numbers
        // in slots two and three, and a day-count code in slot four.
        var date1 = (vals[0] as string).ParseDateTime().Value;
        var date2 = (vals[1] as string).ParseDateTime().Value;
        var convention = (DayCountBasis)Enum.Parse(typeof(DayCountBasis), vals[4] as string);
        return Financial.IntRate(date1, date2, val2, val3, convention);
      }
      else if (name.FastEqualsIgnoreCase("RATE"))
      {
        // RATE reads its timing flag from val4, like PV, and passes the sixth argument as a guess
        // only when it is present.
        var paymentDue = (PaymentDue)((val4 == 1) ? 1 : 0);
        return vals.Length > 5 ? Financial.Rate(val0, val1, val2, val3, paymentDue, val5) : Financial.Rate(val0, val1, val2, val3, paymentDue);
      }
      else if (name.FastEqualsIgnoreCase("RECEIVED"))
      {
        var date1 = (vals[0] as string).ParseDateTime().Value;
        var date2 = (vals[1] as string).ParseDateTime().Value;
        var convention = (DayCountBasis)Enum.Parse(typeof(DayCountBasis), vals[4] as string);
        return Financial.Received(date1, date2, val2, val3, convention);
      }
      else if (name.FastEqualsIgnoreCase("DISC"))
      {
        var date1 = (vals[0] as string).ParseDateTime().Value;
        var date2 = (vals[1] as string).ParseDateTime().Value;
        var convention = (DayCountBasis)Enum.Parse(typeof(DayCountBasis), vals[4] as string);
        return Financial.Disc(date1, date2, val2, val3, convention);
      }
      else if (name.FastEqualsIgnoreCase("PRICEDISC"))
      {
        var date1 = (vals[0] as string).ParseDateTime().Value;
        var date2 = (vals[1] as string).ParseDateTime().Value;
        var convention = (DayCountBasis)Enum.Parse(typeof(DayCountBasis), vals[4] as string);
        return Financial.PriceDisc(date1, date2, val2, val3, convention);
      }
      else if (name.FastEqualsIgnoreCase("YIELDDISC"))
      {
        var date1 = (vals[0] as string).ParseDateTime().Value;
        var date2 = (vals[1] as string).ParseDateTime().Value;
        var convention = (DayCountBasis)Enum.Parse(typeof(DayCountBasis), vals[4] as string);
        return Financial.YieldDisc(date1, date2, val2, val3, convention);
      }
      else if (name.FastEqualsIgnoreCase("TBILLEQ"))
      {
        // The three TBILL functions take two dates and one number, with no day-count code.
        var date1 = (vals[0] as string).ParseDateTime().Value;
        var date2 = (vals[1] as string).ParseDateTime().Value;
        return Financial.TBillEq(date1, date2, val2);
      }
      else if (name.FastEqualsIgnoreCase("TBILLYIELD"))
      {
        var date1 = (vals[0] as string).ParseDateTime().Value;
        var date2 = (vals[1] as string).ParseDateTime().Value;
        return Financial.TBillYield(date1, date2, val2);
      }
      else if (name.FastEqualsIgnoreCase("TBILLPRICE"))
      {
        var date1 = (vals[0] as string).ParseDateTime().Value;
        var date2 = (vals[1] as string).ParseDateTime().Value;
        return Financial.TBillPrice(date1, date2, val2);
      }
      else if (name.FastEqualsIgnoreCase("DOLLARDE"))
      {
        // DOLLARDE, DOLLARFR, EFFECT and NOMINAL are purely numeric and use only the first two
        // converted slots.
        return Financial.DollarDe(val0, val1);
      }
      else if (name.FastEqualsIgnoreCase("DOLLARFR"))
      {
        return Financial.DollarFr(val0, val1);
      }
      else if (name.FastEqualsIgnoreCase("EFFECT"))
      {
        return Financial.Effect(val0, val1);
      }
      else if (name.FastEqualsIgnoreCase("NOMINAL"))
      {
        return Financial.Nominal(val0, val1);
      }
      else if (name.FastEqualsIgnoreCase("DURATION"))
      {
        // DURATION and MDURATION put numbers in slots two and three, then frequency in slot four
        // and day-count in slot five; frequency is one slot earlier than in PRICE.
        var date1 = (vals[0] as string).ParseDateTime().Value;
        var date2 = (vals[1] as string).ParseDateTime().Value;
        var frequency = (Frequency)Enum.Parse(typeof(Frequency), vals[4] as string);
        var convention = (DayCountBasis)Enum.Parse(typeof(DayCountBasis), vals[5] as string);
        return Financial.Duration(date1, date2, val2, val3, frequency, convention);
      }
      else if (name.FastEqualsIgnoreCase("MDURATION"))
      {
        var date1 = (vals[0] as string).ParseDateTime().Value;
        var date2 = (vals[1] as string).ParseDateTime().Value;
        var frequency = (Frequency)Enum.Parse(typeof(Frequency), vals[4] as string);
        var convention = (DayCountBasis)Enum.Parse(typeof(DayCountBasis), vals[5] as string);
        return Financial.MDuration(date1, date2, val2, val3, frequency, convention);
      }

      // An unmatched name returns null, the same result as an empty argument list, so callers
      // cannot tell an unknown function from a call with no arguments.
      return null;
    }

    #endregion
  }
}
