/*
 * Provides the type coercions and built-in functions used when XPath expressions are evaluated.
 * ToBoolean, ToNumeric, ToString and ToDate first pass values through Unpack, then convert between
 * bool, double, string, DateTime and the string or double lists. They throw
 * XPathTypeMismatchException when no rule fits, and most functions here are built on them. Custom
 * function handlers are dispatched by trying each prototype with MatchPrototype, which uses the
 * same coercions. List-producing functions pass their results through FilterListOfValues, which
 * loads InnerArgs into InnerFilter before testing each item. Some functions read built-in values
 * such as FILEURLROOT and TZOFFSET from the EvaluationContext.
 */
#region Imports

using Synotec.Common;
using Synotec.Common.Utils;
using NRosa.Core.Model.Instance;
using NRosa.Core.Model.Utils;
using NRosa.Xform.Util;
using Newtonsoft.Json.Linq;
using ServiceStack;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using System.Xml.XPath;
using NRosa.Core.Model.Condition;
using NRosa.Core.Model.Data;
using System.Globalization;

#endregion

namespace NRosa.Xpath.Expr
{
    public partial class XPathFuncExpr : XPathExpression
    {
        /// <summary>
        /// Tries the handler's prototypes in the order it returns them, and the first one whose
        /// coerced arguments are all non-null wins. If none match and the handler accepts raw
        /// arguments, the original arguments are passed unchanged; otherwise a type mismatch naming
        /// the function is thrown.
        /// </summary>
        private static object EvalCustomFunction(IFunctionHandler handler, object[] args)
        {
            object[] matchingArgs = null;
            foreach (var t in handler.GetPrototypes())
                if ((matchingArgs = MatchPrototype(args, (Type[])t)) != null)
                    break;
            if (matchingArgs != null) return handler.Eval(matchingArgs);
            if (handler.RawArgs()) return handler.Eval(args);
            throw new XPathTypeMismatchException("for function '" + handler.GetName() + "'");
        }

        // used in conjunction with custom functions, to find which of the available 'handler', if any, matches the 'args' signature 
        private static object[] MatchPrototype(object[] args, Type[] prototype)
        {
            // Starts as null, so an arity mismatch returns null. A zero-length prototype with no
            // arguments returns an empty array, which counts as a match.
            object[] prototypedArgs = null;
            if (prototype.Length == args.Length)
            {
                prototypedArgs = new object[args.Length];
                for (var i = 0; i < prototype.Length; i++)
                {
                    prototypedArgs[i] = null;
                    // An argument already assignable to the slot type is kept as is. Only
                    // otherwise is one of the four coercions tried, so a slot of any other type
                    // with a non-assignable argument stays null and rejects the prototype.
                    if (prototype[i].IsAssignableFrom(args[i].GetType()))
                    {
                        prototypedArgs[i] = args[i];
                    }
                    else
                    {
                        try
                        {
                            // Coercion is lenient: ToNumeric turns an unparseable string into 0
                            // and ToBoolean accepts any string, so string arguments always fill
                            // double and bool slots.
                            if (prototype[i] == typeof(bool))
                                prototypedArgs[i] = ToBoolean(args[i]);
                            else if (prototype[i] == typeof(double))
                                prototypedArgs[i] = ToNumeric(args[i]);
                            else if (prototype[i] == typeof(string))
                                prototypedArgs[i] = ToString(args[i]);
                            else if (prototype[i] == typeof(DateTime))
                                prototypedArgs[i] = ToDate(args[i]);
                        }
                        catch (XPathTypeMismatchException)
                        {
                            // don't try to convert;  just use the unmatched argument array
                        }
                    }

                    // A null slot means the argument could not be placed, so the whole prototype
                    // is rejected at once instead of checking the remaining arguments.
                    if (prototypedArgs[i] == null)
                        return null;
                }
            }
            return prototypedArgs;
        }

        #region Supported Xpath Built-in functions

        /// <summary>
        /// Only null, the empty string and NaN count as null; whitespace, 0 and false do not. No
        /// Unpack happens here, so a wrapped value is judged by its wrapper.
        /// </summary>
        public static bool IsNull(object o)
        {
            if (o == null) return true;
            string str = o as string;
            if (str != null && str.Length == 0) return true;
            if (o is double)
            {
                var dNum = (double)o;
                if (double.IsNaN(dNum))
                    return true;
            }
            return false;
        }

        public static string Replace(object o1, object o2, object o3)
        {
            string s1 = XPathFuncExpr.ToString(o1);
            string s2 = XPathFuncExpr.ToString(o2);
            string s3 = XPathFuncExpr.ToString(o3);

            try
            {
                // The second argument is a .NET regular expression and the third a replacement
                // pattern, so "$1" refers to a group; Replace("a-b", "-", "+") gives "a+b".
                var res = Regex.Replace(s1, s2, s3);
                return res;
            }
            catch (Exception)
            {
                // An invalid pattern yields an empty string, not the unchanged input.
                return string.Empty;
            }
        }

        /// <summary>
        /// Only string lists and double lists are searched; any other second argument, including a
        /// plain string, gives false.
        /// </summary>
        public static bool In(object o1, object o2)
        {
            if (o2 == null)
                return false;

            var sl = o2 as List<string>;
            if (sl != null)
            {
                var mv = XPathFuncExpr.ToString(o1);
                // String membership ignores case, so "ABC" is found in a list holding "abc".
                return sl.Contains(mv, StringComparer.OrdinalIgnoreCase);
            }

            var dl = o2 as List<double>;
            if (dl != null)
            {
                var mv = XPathFuncExpr.ToNumeric(o1);
                // Numeric membership uses exact double equality after converting the first
                // argument.
                return dl.Contains(mv);
            }

            return false;
        }

        /// <summary>
        /// Counts UTF-16 characters after ToString has decoded escapes, so the four-character text
        /// a\nb has length 3.
        /// </summary>
        public static double StringLength(object o)
        {
            if (o == null) return 0;

            var s = XPathFuncExpr.ToString(o);
            if (s != null)
                return Convert.ToDouble(s.Length);

            return 0;
        }

        public static bool ToBoolean(object o)
        {
            if (o == null)
                return false;
            o = Unpack(o);

            if (o is bool b)
                return b;
            if (o is double d)
                return Math.Abs(d) > 0.000000000001 && !double.IsNaN(d);
            if (o is string s)
                return s.Length > 0;
            if (o is DateTime t)
                //this basically never happens; and you cannot do this in Xpath anyways, first you would have to do Date("2014-01-02") or similar
                return true;
            // Lists are rejected rather than judged by whether they are empty.
            if (o is IList)
                throw new XPathTypeMismatchException("Could not convert List value/result to number");

            throw new XPathTypeMismatchException("Could not convert value to boolean");
        }

        public static double ToNumeric(object o)
        {
            if (o == null)
                return 0;
            o = Unpack(o);

            if (o is double x)
                return x;
            if (o is bool bOne)
                return bOne ? 1.0 : 0.0;
            if (o is int i)
                return Convert.ToDouble(i);
            if (o is long l)
                return Convert.ToDouble(l);

            // Strings are parsed with SharedUtils.FormatCulture; a parse failure gives 0 rather
            // than NaN, so "abc" becomes 0.
            if (o is string s)
            {
                if (!s.HasValue())
                    return 0;
                double ns;
                try
                {
                    ns = Double.Parse(s, SharedUtils.FormatCulture);
                }
                catch (Exception)
                {
                    ns = 0;
                }
                return ns;
            }
            if (o is DateTime t)
            {
                // A year at or before IrrelevantDateTime's year marks a time-only value. It
                // becomes minutes since midnight, rounded half to even: 10:30:30 gives 630.5 and
                // then 630.
                if (t.Year <= DateUtils.IrrelevantDateTime.Year)
                    // timeOfDay
                    return Math.Round(t.TimeOfDay.TotalMinutes, 0, MidpointRounding.ToEven);
                // Other dates become whole seconds counted from DateTime's tick origin; integer
                // division of ticks drops fractional seconds.
                return Convert.ToDouble(t.Ticks / 10000000);
            }
            if (o is IList)
                throw new XPathTypeMismatchException("Could not convert List value/result to number");

            throw new XPathTypeMismatchException("Could not convert value to number");
        }

        /// <summary>
        /// Truncates toward zero but keeps the result as a double: -3.7 gives -3. NaN, infinities
        /// and magnitudes at or beyond the long range are returned untouched.
        /// </summary>
        public static double ToInt(object o)
        {
            var dbl = ToNumeric(o);
            if (double.IsInfinity(dbl)
                || double.IsNaN(dbl))
                return dbl;

            if (dbl >= long.MaxValue
                || dbl <= long.MinValue)
                return dbl;

            dbl = Math.Truncate(dbl);
            // Any zero result, including the negative zero that truncating -0.4 produces, is reset
            // to positive 0.
            if (dbl == 0)
                if (dbl < 0
                    || dbl == 0)
                    dbl = 0;

            return dbl;
        }

        public static string ToString(object o, bool decodeFormatting = true)
        {
            if (o == null)
                return string.Empty;
            o = Unpack(o);

            if (o is string s)
            {
                // JSON and XML extraction pass false so that backslash escapes inside payloads
                // stay literal; otherwise the two-character sequences \n, \t and \r become control
                // characters.
                if (!decodeFormatting)
                    return s;

                return s
                    .Replace(@"\n", "\n")
                    .Replace(@"\t", "\t")
                    .Replace(@"\r", "\r");
            }

            if (o is bool b)
                return b ? "true" : "false";

            if (o is int || o is short || o is long)
                return o.ToString();

            if (o is double d)
            {
                if (double.IsNaN(d))
                    return "NaN";
                // Values within 1e-12 of zero print as "0", matching ToBoolean's threshold.
                if (Math.Abs(d) < 0.000000000001)
                    return "0";
                if (double.IsInfinity(d))
                {
                    return (d < 0 ? "-" : string.Empty) + "Infinity";
                }
                // Values within 1e-12 of a whole Int32 value print without decimals, so 5.0 gives
                // "5".
                if (Math.Abs(d - (Int32)d) < 0.000000000001)
                    return Convert.ToInt32(d).ToString();


                // Fractional numbers use SharedUtils.CurrentCulture, while list joining below uses
                // FormatCulture, so the decimal separator can differ between the two.
                var nup = ((double)d).ToString(SharedUtils.CurrentCulture);
                return nup;
            }

            if (o is DateTime t)
            {
                var irrelevant = DateUtils.IrrelevantDateTime;
                // A date equal to IrrelevantDateTime's date is treated as time-only and printed as
                // an ISO 8601 time; the "Z" suffix is removed when the kind is Unspecified.
                if (t.Day == irrelevant.Day && t.Month == irrelevant.Month && t.Year == irrelevant.Year)
                {
                    var res = DateHelper.To8601Time(t);
                    if (t.Kind == DateTimeKind.Unspecified)
                        res = res.Replace("Z", string.Empty);
                    return res;
                }

                // A date with 00:00:00 prints as a date only, so a real date-time at exactly
                // midnight loses its time part.
                if (t.Hour == 0 && t.Minute == 0 && t.Second == 0)
                    return DateHelper.To8601Date(t);
                return DateHelper.To8601DateTime(t);
            }

            if (o is List<string> lsl)
                return lsl.Join(XFormAnswerDataSerializer.Delimiter.ToString());

            if (o is List<double> lnl)
                return lnl.Select(db => db.ToString(SharedUtils.FormatCulture)).ToList().Join(XFormAnswerDataSerializer.Delimiter.ToString());

            throw new XPathTypeMismatchException("converting to string");
        }

        public static object ToDate(object o, object format = null)
        {
            o = Unpack(o);
            if (o is DateTime t)
                return o;

            if (o is double dd)
            {
                // Numbers are truncated with ToInt and then used as an offset from the epoch date
                // built by DateHelper.GetDate. NaN gives the current time, and values outside the
                // Int32 range throw.
                var d = ToInt(o);
                if (double.IsNaN(d))
                    return CoreTime.Now;
                if (double.IsInfinity(d) || d > int.MaxValue || d < int.MinValue)
                    throw new XPathTypeMismatchException("Could not convert out-of-range number value to date/time");

                return DateHelper.DateAdd((DateTime)DateHelper.GetDate(1970, 1, 1), Convert.ToInt32(d));
            }

            if (o is not string s)
                throw new XPathTypeMismatchException("Could not convert empty value to date/time");
            // An empty string yields the current time instead of an error.
            if (s.Length == 0)
                return CoreTime.Now;

            // With a format, parsing is exact under the invariant culture. Without one,
            // DateHelper.ParseDateTime decides, and a null result is reported as a mismatch.
            var sf = Unpack(format) as string;
            if (string.IsNullOrEmpty(sf))
            {
                DateTime? date = DateHelper.ParseDateTime(s, null);
                if (date == null)
                    throw new XPathTypeMismatchException("Could not convert '" + s + "' to date/time");

                return date.Value;
            }

            DateTime parsedDate;
            if (!DateTime.TryParseExact(s, sf, CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out parsedDate))
                throw new XPathTypeMismatchException("Could not convert '" + s + "' to date/time in specified format");

            return parsedDate;
        }

        public static GeoPosition ToGeoPosition(object o)
        {
            var s = string.Empty;
            // When the context holds hot GeoPosition data for the same data name as the nodeset,
            // that data is used instead of the node's stored value. Otherwise, or when it is
            // empty, the value's string form is parsed.
            if (EvaluationContext.HasHotData(HotDataType.GeoPosition))
                if (o is XPathNodeset ns)
                {
                    var dataName = ns.GetDataName();
                    if (EvaluationContext.HotDataFor == dataName)
                        s = EvaluationContext.GetHotData(HotDataType.GeoPosition) as string;
                }

            if (string.IsNullOrEmpty(s))
                s = ToString(o);

            return GeoUtils.ToGeoPosition(s);
        }

        public static GeoAddress ToGeoAddress(object o)
        {
            return GeoUtils.ToGeoAddress(ToString(o));
        }

        public static List<GeoPosition> ToGeoPositionList(object o)
        {
            return GeoUtils.ToGeoPositionList(ToString(o));
        }

        public static string ToFileUrl(XPathFuncExpr expr, object[] vals, EvaluationContext ec)
        {
            // Exactly one argument is required. Without a FILEURLROOT value the result is empty.
            if (vals.Length != 1)
                throw ParamsException(expr);

            if (!ec.BuiltInValues.ContainsKey("FILEURLROOT"))
                return string.Empty;

            var autoDestination = ToString(vals[0]);
            // Only the text before the first '|' is appended, so root "R/" and value "a.jpg|x"
            // give "R/a.jpg".
            autoDestination = autoDestination.Split('|')[0];
            return ec.BuiltInValues["FILEURLROOT"] + autoDestination;
        }

        public static object JsonPath(XPathFuncExpr expr, object[] vals, bool singular)
        {
            if (vals.Length < 2
                || vals.Length > 3)
                throw ParamsException(expr);

            var jsonPath = ToString(vals[1]);

            // A bare path is anchored at the root, so "name" becomes "$.name".
            if (!jsonPath.StartsWith("$."))
                jsonPath = "$." + jsonPath;

            var warnOnNoMatch = false;
            if (vals.Length == 3)
                warnOnNoMatch = ToBoolean(vals[2]);

            try
            {
                // The payload is read without escape decoding, and matches of DigitPrefixRegex are
                // removed before parsing.
                var json = ToString(vals[0], false);
                var obj = JToken.Parse(FormulaUtils.DigitPrefixRegex.Replace(json, string.Empty));

                // With the third argument true, SelectToken and SelectTokens are asked to error
                // when nothing matches.
                if (singular)
                    return obj.SelectToken(jsonPath, warnOnNoMatch).Value<string>();

                return obj.SelectTokens(jsonPath, warnOnNoMatch).Values<string>().ToList();
            }
            catch (Exception)
            {
                if (warnOnNoMatch)
                    throw new XPathException("Could not extract JSON value for " + jsonPath);
            }

            return singular ? string.Empty : new List<string>() as object;
        }

        public static object XmlPath(XPathFuncExpr expr, object[] vals, bool singular)
        {
            if (vals.Length < 2
                || vals.Length > 3)
                throw ParamsException(expr);

            var xpath = ToString(vals[1]);
            // A single leading slash is removed so the path is evaluated from the document
            // navigator ("/a/b" becomes "a/b"); a leading "//" is kept.
            if (xpath.StartsWith(@"/")
                && !xpath.StartsWith(@"//"))
                xpath = xpath.TrimStart('/');

            var warnOnNoMatch = false;
            if (vals.Length == 3)
                warnOnNoMatch = ToBoolean(vals[2]);

            try
            {
                var xml = ToString(vals[0], false);
                var doc = XDocument.Parse(FormulaUtils.DigitPrefixRegex.Replace(xml, string.Empty));
                // Namespaces are stripped so that unprefixed names in the path can match
                // namespaced elements.
                SharedUtils.StripAllNamespaces(doc.Root);

                if (singular)
                    return doc.CreateNavigator().SelectSingleNode(xpath)?.ToString();

                return doc.CreateNavigator().Select(xpath).OfType<XPathNavigator>().ToList().Select(n => n.Value).ToList();
            }
            catch (Exception)
            {
                if (warnOnNoMatch)
                    throw new XPathException("Could not extract XML value for " + xpath);
            }

            return singular ? string.Empty : new List<string>() as object;
        }

        public static bool BoolNot(object o)
        {
            return !ToBoolean(o);
        }

        /// <summary>
        /// Only "true" and "1" are accepted, ignoring case; "yes" and "2" give false.
        /// </summary>
        public static bool BoolStr(object o)
        {
            var s = ToString(o);
            if (s.FastEqualsIgnoreCase("TRUE") || s.FastEqualsIgnoreCase("1"))
                return true;
            return false;
        }

        public static string DateStr(object od, object of)
        {
            od = ToDate(od);
            if (od is DateTime dt)
            {
                var format = ToString(of);
                return DateHelper.Format(dt, format);
            }

            return string.Empty;
        }

        /// <summary>
        /// SS, MI, HH and DD accept fractional amounts, while MM and YY truncate the amount, so 1.9
        /// months adds 1. An unknown unit returns the current UTC time rather than failing.
        /// </summary>
        public static DateTime DateAdd(object dateObj, object numObj, object unitObj)
        {
            DateTime date = (DateTime)ToDate(dateObj);
            double num = ToNumeric(numObj);
            string unit = ToString(unitObj);

            if (unit.FastEqualsIgnoreCase("SS"))
                return date.AddSeconds(num);
            if (unit.FastEqualsIgnoreCase("MI"))
                return date.AddMinutes(num);
            if (unit.FastEqualsIgnoreCase("HH"))
                return date.AddHours(num);
            if (unit.FastEqualsIgnoreCase("DD"))
                return date.AddDays(num);
            if (unit.FastEqualsIgnoreCase("MM"))
                return date.AddMonths((Int32)num);
            if (unit.FastEqualsIgnoreCase("YY"))
                return date.AddYears((Int32)num);

            return CoreTime.UtcNow;
        }

        public static DateTime DateToLocal(object dateObj, EvaluationContext ec)
        {
            // TZOFFSET is read as minutes; text that does not parse leaves the offset at 0. An
            // offset of "120" turns 10:00 into 12:00 marked Local, and DateToUTC below applies the
            // reverse.
            var dtOffset = 0.0;
            double.TryParse(ec.BuiltInValues["TZOFFSET"], out dtOffset);
            var dtLocal = ((DateTime)ToDate(dateObj)).AddMinutes(dtOffset);
            dtLocal = DateTime.SpecifyKind(dtLocal, DateTimeKind.Local);
            return dtLocal;
        }

        public static DateTime DateToUTC(object dateObj, EvaluationContext ec)
        {
            var dtOffset = 0.0;
            double.TryParse(ec.BuiltInValues["TZOFFSET"], out dtOffset);
            var dtUtc = ((DateTime)ToDate(dateObj)).AddMinutes(-1 * dtOffset);
            dtUtc = DateTime.SpecifyKind(dtUtc, DateTimeKind.Utc);
            return dtUtc;
        }

        public static double DateDiff(object startDate, object endDate, object unitObj, object excludeWeekends = null)
        {
            DateTime dtStart = (DateTime)ToDate(startDate);
            DateTime dtEnd = (DateTime)ToDate(endDate);
            string unit = ToString(unitObj);

            // With weekend exclusion, the start is pushed forward by the number of weekend days in
            // the range before any unit is measured.
            var exclWeekends = ToBoolean(excludeWeekends);
            if (exclWeekends)
                dtStart = dtStart.AddDays(WeekendDaysBetween(dtStart, dtEnd));

            if (unit.FastEqualsIgnoreCase("SS"))
                return (dtEnd - dtStart).TotalSeconds;

            var diff = dtEnd.AddSeconds(-dtEnd.Second) - dtStart.AddSeconds(-dtStart.Second);
            if (unit.FastEqualsIgnoreCase("MI"))
                return diff.TotalMinutes;
            if (unit.FastEqualsIgnoreCase("HH"))
                return diff.TotalHours;
            if (unit.FastEqualsIgnoreCase("DD"))
                return diff.TotalDays;
            // MM and YY compare calendar fields only and ignore the day: the 31st of one month to
            // the 1st of the next counts as 1 month. An unknown unit returns -1.
            if (unit.FastEqualsIgnoreCase("MM"))
                return ((dtEnd.Year - dtStart.Year) * 12) + (dtEnd.Month - dtStart.Month);
            if (unit.FastEqualsIgnoreCase("YY"))
                return dtEnd.Year - dtStart.Year;

            return -1;
        }

        /// <summary>
        /// Counts Saturdays and Sundays from the earlier date to the later one, both ends included,
        /// in either order of the arguments. Each step keeps the earlier date's time of day, so
        /// Saturday 12:00 to Sunday 08:00 counts only Saturday and gives 1.
        /// </summary>
        static int WeekendDaysBetween(DateTime startDate, DateTime endDate)
        {
            var minDate = endDate < startDate ? endDate : startDate;
            var maxDate = endDate >= startDate ? endDate : startDate;

            var weekendDays = 0;
            for (var inc = minDate; inc <= maxDate; inc = inc.AddDays(1))
                if (inc.DayOfWeek == DayOfWeek.Saturday || inc.DayOfWeek == DayOfWeek.Sunday)
                    weekendDays++;

            return weekendDays;
        }

        public static double DatePortion(object dateObj, XPathFuncExpr expr)
        {
            DateTime date = (DateTime)ToDate(dateObj);

            // The portion is chosen by the calling function's own name, so one method serves
            // SECOND through YEAR. An unrecognised name gives -1.
            string unit = expr.FnName;

            if (unit.FastEqualsIgnoreCase("SECOND"))
                return date.Second;
            if (unit.FastEqualsIgnoreCase("MINUTE"))
                return date.Minute;
            if (unit.FastEqualsIgnoreCase("HOUR"))
                return date.Hour;
            if (unit.FastEqualsIgnoreCase("DAY"))
                return date.Day;
            if (unit.FastEqualsIgnoreCase("DAYWEEK"))
                return (Int32)date.DayOfWeek; //0 for sunday etc.
            if (unit.FastEqualsIgnoreCase("DAYYEAR"))
                return date.DayOfYear;
            // Week numbers use weeks that start on Monday, where week 1 is the first week with at
            // least four days in the new year.
            if (unit.FastEqualsIgnoreCase("WEEKYEAR"))
                return CultureInfo.InvariantCulture.Calendar.GetWeekOfYear(date, CalendarWeekRule.FirstFourDayWeek, DayOfWeek.Monday);
            if (unit.FastEqualsIgnoreCase("MONTH"))
                return date.Month;
            if (unit.FastEqualsIgnoreCase("YEAR"))
                return date.Year;
            return -1;
        }

        public static string NumberStr(object numObj, object formatObj, object culture = null)
        {
            var num = ToNumeric(numObj);
            var format = ToString(formatObj);
            var cultureInvariant = culture != null ? ToString(culture) : null;

            // Without a culture argument, the number is formatted with SharedUtils.CurrentCulture.
            // A culture name that GetCultureInfo rejects is reported as an error for FORMAT-NUM.
            if (cultureInvariant == null)
                return num.ToString(format, SharedUtils.CurrentCulture);

            CultureInfo formatCulture = null;
            try
            {
                formatCulture = CultureInfo.GetCultureInfo(cultureInvariant);
            }
            catch (Exception)
            {
                throw new XPathUnhandledException(string.Format("Invalid culture parameter '{0}' for function: {1}", cultureInvariant, "FORMAT-NUM"));
            }

            return num.ToString(format, formatCulture);
        }

        /// <summary>
        /// Both branches reach this method already evaluated; the chosen one is returned without
        /// conversion.
        /// </summary>
        public static object IfThenElse(object o1, object o2, object o3)
        {
            if (!ToBoolean(o1))
                return o3;
            return o2;
        }


        #region Helpers for ST functions

        /// <summary>
        /// Builds a list either by splitting text or by collecting one value from each of several
        /// nodesets, then filters it with FilterListOfValues.
        /// </summary>
        public static IList ToList(XPathFuncExpr n, object[] v, EvaluationContext e, FormInstance m, string optionalDelimiter = null)
        {
            if (v.Length < 1)
                throw ParamsException(n);

            // Any single non-null argument takes the literal path, as do two arguments ending in a
            // string literal and three arguments whose last two are string literals. Other shapes
            // fall through to the nodeset path.
            bool isLiteral = (n.Args.Length == 1 && n.Args[0] is XPathStringLiteral)
                    || (n.Args.Length == 1 && v[0] is XPathNodeset)
                    || (n.Args.Length == 2 && n.Args[1] is XPathStringLiteral)
                    || (n.Args.Length == 3 && n.Args[1] is XPathStringLiteral && n.Args[2] is XPathStringLiteral)
                    || (n.Args.Length == 1 && n.Args[0] != null)
                    || (n.Args.Length == 2 && n.Args[0] != null && n.Args[1] is XPathStringLiteral);

            if (isLiteral)
            {
                var csln = Unpack(v[0]);

                //if csln is a number, don't convert it to a string
                if (csln is double)
                {
                    double dCsln = (double)csln;
                    return new List<double>() { dCsln };
                }

                var csl = ToString(v[0]);
                // The delimiter defaults to "|", comes from the second argument when there are
                // three, and is overridden by optionalDelimiter. Empty pieces are dropped, so
                // "a||b" gives ["a", "b"].
                var delim = "|";
                if (v.Length == 3)
                    delim = ToString(v[1]);
                if (optionalDelimiter != null)
                    delim = optionalDelimiter;

                var t = csl.Split(new string[] { delim }, StringSplitOptions.RemoveEmptyEntries).ToList();
                return n.FilterListOfValues(t, m, e);
            }

            // A trailing string literal is treated as a parameter rather than data, so it is left
            // out of the values.
            var nonLiteralVals = n.Args.LastOrDefault() is XPathStringLiteral ? v.Take(n.Args.Length - 1).ToList() : v.ToList(); //pop off the last string literal
            nonLiteralVals.RemoveAll(p => (p is XPathNodeset ns && !ns.Nodes.Any()));

            // Every remaining argument must be a nodeset with at most one node; otherwise the call
            // is rejected as a parameter error.
            if (!nonLiteralVals.All(param =>
            {
                if (!(param is XPathNodeset ns))
                    return false;

                if (ns.Nodes.Count() > 1) //PMF-762
                    return false;

                return true;
            }))
                throw ParamsException(n);

            var vals = nonLiteralVals
                            .Where(cv => (cv as XPathNodeset).Nodes.Any())
                            .Select(nodeset => (nodeset as XPathNodeset).GetValAt(0));

            if (!vals.Any())
                return new List<object>();

            IList filteredList = null;
            // Whether the list is numeric is decided by the type of the first node among the
            // nodesets that have nodes.
            var aNodeset = v.FirstOrDefault(ns => (ns as XPathNodeset).Nodes.Any()) as XPathNodeset;

            if (m.ResolveReference(aNodeset.Nodes[0]).IsNumeric())
                filteredList = vals.Select(p => ToNumeric(p)).ToList();
            else
                filteredList = vals.Select(p => ToString(p)).ToList();

            return n.FilterListOfValues(filteredList, m, e);
        }

        [Obsolete("For Jan 2017 compatibility")]
        private static object BackCompatJan2017_ListRegexNotDynamic(XPathFuncExpr expr, object[] vals, EvaluationContext ec, FormInstance model)
        {
            if (vals.Length < 1
                || vals.Length > 2)
                throw ParamsException(expr);

            string regexString = ToString(vals[0]);
            Regex regex = null;
            try
            {
                regex = new Regex(regexString, RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline);
            }
            catch
            {
                throw new XPathException("Invalid regular expression for LIST() function: '" + regexString + "'");
            }

            var dataNameMatches = model?.GetElementsForDataNameRegex(regex);

            if (!dataNameMatches.HasValues())
                return new List<string>();

            var isNumeric = dataNameMatches.First().IsNumeric();
            IList matchVals = null;
            if (isNumeric)
                matchVals = new List<double>(dataNameMatches.Count);
            else
                matchVals = new List<string>(dataNameMatches.Count);

            foreach (var t in dataNameMatches)
            {
                var dbVal = t.GetValue();
                if (isNumeric)
                {
                    var num = dbVal != null ? ToNumeric(dbVal.UnPack()) : 0;
                    matchVals.Add(num);
                }
                else
                    matchVals.Add(XFormAnswerDataSerializer.SerializeAnswerData(dbVal));
            }

            return expr.FilterListOfValues(matchVals, model, ec);
        }

        /// <summary>
        /// Returns the input unchanged when there is no InnerFilter or the list is empty. Otherwise
        /// InnerArgs are evaluated now and stored in the filter's variables, and the filter is
        /// prepared before any item is tested, so it sees current values. The result keeps the
        /// input order, and its element type follows the first item.
        /// </summary>
        IList FilterListOfValues(IList vals, FormInstance model, EvaluationContext ec)
        {
            if (InnerFilter == null
                || vals.Count == 0)
                return vals;

            if (InnerArgs.Any())
            {
                foreach (var item in InnerArgs)
                {
                    InnerFilter.FormulaFieldVars[item.Key] = XPathFuncExpr.Unpack(item.Value.Eval(model, ec));
                }
                InnerFilter.Prepare();
            }

            IList returnVals = null;
            if (vals[0] is double)
                returnVals = new List<double>(vals.Count);
            else
                returnVals = new List<string>(vals.Count);

            foreach (var item in vals)
                if (InnerFilter.IsTrue(item))
                    returnVals.Add(item);

            return returnVals;
        }

        #endregion

        public static XPathNodeset Val(object val, FormInstance model, EvaluationContext ec)
        {
            // Resolves the value as a data name and returns null when no element has that name.
            var sVal = ToString(val);
            var dataNamedRef = model.GetRefForDataName(sVal);

            if (dataNamedRef == null)
                return null;

            return XPathNodeset.FromGenericRef(dataNamedRef, model, ec);
        }

        public static bool MultiSelected(object o1, object o2)
        {
            // A non-string first argument is treated as empty. Only the second argument is
            // trimmed, and comparison ignores case, so "A|b" selects "b ".
            var lhs = Unpack(o1) as string;
            if (lhs == null) lhs = string.Empty;
            var s2 = (Unpack(o2) as string ?? string.Empty).Trim();
            return lhs.Split(XFormAnswerDataSerializer.Delimiter).Any(s => s.FastEqualsIgnoreCase(s2));
        }

        public static double CountSelected(object o)
        {
            return Convert.ToDouble(DateHelper.Split(ToString(o), XFormAnswerDataSerializer.Delimiter, true).Count);
        }

        public static string SelectedAt(object o1, object o2)
        {
            var lhs = (string)Unpack(o1);
            var id = Convert.ToInt32(ToInt(o2));
            var temp = DateHelper.Split(lhs, XFormAnswerDataSerializer.Delimiter, true);
            // The index is zero-based after truncation by ToInt; a negative or too-large index
            // gives an empty string.
            return (id >= 0 && temp.Count > id) ? temp[id] : "";
        }

        public static object RptPosition(object[] vals, EvaluationContext evalContext)
        {
            try
            {
                // With one argument, the first node's position is returned, or 0 for an empty
                // nodeset. With none, the position of the context reference's parent is used.
                if (vals.Length == 1)
                {
                    XPathNodeset ns = (XPathNodeset)vals[0];
                    if (ns.Nodes.Count == 0) return Convert.ToDouble(0);
                    return RptPosition(ns.Nodes[0]);
                }
                else if (vals.Length == 0)
                {
                    return RptPosition(evalContext.GetContextRef().GetParentRef());
                }
            }
            catch
            {
                // Any failure while resolving the position, including an argument that is not a
                // nodeset, yields 0.
                return 0;
            }

            // Reached only with two or more arguments.
            throw new XPathUnhandledException("POSITION() requires either exactly one argument or no arguments.");
        }
        #endregion
    }
}
