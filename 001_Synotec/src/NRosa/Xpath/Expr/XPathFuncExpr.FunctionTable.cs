/*
 * Builds, once per process, a case-insensitive table that maps each formula function name to a
 * delegate, plus three name lists that other members of XPathFuncExpr consult. Every delegate gets
 * the calling XPathFuncExpr, the argument values as an object array, an EvaluationContext and the
 * FormInstance, and returns its result as an object. Most entries check the argument count first
 * and report a wrong count through ThrowParamsEx or ParamsException, then hand the work to a
 * helper of the class. Repeat-group aggregates go through the Rpt helpers with the instance and
 * context. Workflow and lookup functions read string keys from the context's BuiltInValues.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;

using Synotec.Common;
using Synotec.Common.Utils;

using NRosa.Core.Model.Condition;
using NRosa.Core.Model.Instance;
using NRosa.Core.Model.Utils;

using Newtonsoft.Json;
using ServiceStack;

namespace NRosa.Xpath.Expr
{
    public partial class XPathFuncExpr : XPathExpression
    {
        /// <summary>
        /// Static constructor: it runs once before the class is first used, so every table is
        /// complete before any formula is evaluated. An exception thrown here, such as one from
        /// adding a name twice, surfaces as a TypeInitializationException and leaves the class
        /// unusable for the rest of the process.
        /// </summary>
        static XPathFuncExpr()
        {
            // Functions that support inner logic arguments
            _innerArgFuncNames = new List<string>()
            {
                "DSCOUNT",
                "DSSUM",
                "DSMAX",
                "DSMIN",
                "DSAVG",
                "DSFIRST",
                "DSLAST",
                "LIST",
                "TOLIST"
            };

            // Other members of the class consult this list and the next one. SUM, MIN, MAX,
            // AVERAGE and MEDIAN are in both lists. COUNT is only in this one, and PRIOR, FIRST,
            // LAST and JOIN are only in the next. Keep both lists in step with the table entries
            // of the same names.
            _repeatFuncNames = new List<string>() { "COUNT", "SUM", "MIN", "MAX", "AVERAGE", "MEDIAN" };
            _repeatFieldObservingFuncNames = new List<string>() { "PRIOR", "SUM", "MIN", "MAX", "AVERAGE", "MEDIAN", "FIRST", "LAST", "JOIN" };
            // Keys compare with OrdinalIgnoreCase, so a formula may write sum or Sum and still
            // reach the SUM entry. Dictionary.Add throws on a duplicate key, and with this
            // comparer a new name that differs from an existing one only in case counts as a
            // duplicate.
            _functions = new Dictionary<string, Func<XPathFuncExpr, object[], EvaluationContext, FormInstance, object>>(StringComparer.OrdinalIgnoreCase);

            /* constructors */
            _functions.Add("TRUE", (n, v, e, m) => v.Length == 0 ? true : ThrowParamsEx(n));
            // FALSE, like TRUE, takes no arguments, and any argument at all is a parameter error
            // rather than being ignored.
            _functions.Add("FALSE", (n, v, e, m) => v.Length == 0 ? false : ThrowParamsEx(n));

            /* type conversions */
            _functions.Add("BOOLEAN", (n, v, e, m) => v.Length == 1 ? ToBoolean(v[0]) : ThrowParamsEx(n));
            _functions.Add("NOT", (n, v, e, m) => v.Length == 1 ? BoolNot(v[0]) : ThrowParamsEx(n));
            _functions.Add("NUMBER", (n, v, e, m) => v.Length == 1 ? ToNumeric(v[0]) : ThrowParamsEx(n));
            // INT truncates through ToInt and then casts the result, so it returns a boxed int
            // rather than the double that most numeric entries return.
            _functions.Add("INT", (n, v, e, m) => v.Length == 1 ? (int)ToInt(v[0]) : ThrowParamsEx(n));
            _functions.Add("STRING", (n, v, e, m) => v.Length == 1 ? ToString(v[0], true) : ThrowParamsEx(n));
            _functions.Add("BOOLEAN-FROM-STRING", (n, v, e, m) => v.Length == 1 ? BoolStr(v[0]) : ThrowParamsEx(n));

            /* Date and time functions */
            _functions.Add("TODAY", (n, v, e, m) => DateHelper.RoundDate(CoreTime.Now));
            // None of the four clock entries check v.Length, so any arguments are ignored. TODAY
            // and UTCTODAY pass the clock value through DateHelper.RoundDate, while NOW and UTCNOW
            // return it unchanged.
            _functions.Add("NOW", (n, v, e, m) => CoreTime.Now);
            _functions.Add("UTCTODAY", (n, v, e, m) => DateHelper.RoundDate(CoreTime.UtcNow));
            _functions.Add("UTCNOW", (n, v, e, m) => CoreTime.UtcNow);
            // DATE takes the value to convert plus an optional second argument, which is passed to
            // ToDate as null when absent. An XPathTypeMismatchException from the conversion
            // reaches the caller. Any other exception, and any other argument count, becomes a
            // parameter error.
            _functions.Add("DATE", delegate(XPathFuncExpr n, object[] v, EvaluationContext e, FormInstance m)
            {
                try
                {
                    switch (v.Length)
                    {
                        case 1: // 'DATE: One param'
                            return ToDate(v[0], null);
                        case 2: // 'DATE: Two params'
                            return ToDate(v[0], v[1]);
                        default:
                            return ThrowParamsEx(n);
                    }
                }
                catch (XPathTypeMismatchException ex)
                {
                    throw ex;
                }
                catch (Exception ex)
                {
                    return ThrowParamsEx(n);
                }
            });
            // DATETOLOCAL and DATETOUTC also pass the evaluation context, which their helpers
            // receive along with the value.
            _functions.Add("DATETOLOCAL", (n, v, e, m) => v.Length == 1 ? DateToLocal(v[0], e) : ThrowParamsEx(n));
            _functions.Add("DATETOUTC", (n, v, e, m) => v.Length == 1 ? DateToUTC(v[0], e) : ThrowParamsEx(n));
            // DATEADD needs exactly three arguments, which are handed to DateAdd in order.
            _functions.Add("DATEADD", (n, v, e, m) => v.Length == 3 ? DateAdd(v[0], v[1], v[2]) : ThrowParamsEx(n));
            // DATEDIFF takes three or four arguments, and with three it passes false as the fourth
            // DateDiff argument. Unlike DATE, every exception inside, type mismatches included,
            // becomes a parameter error. A count other than three or four falls out of the switch
            // to the final ThrowParamsEx.
            _functions.Add("DATEDIFF", (n, v, e, m) =>
            {
                try
                {
                    switch (v.Length)
                    {
                        case 3:
                            return DateDiff(v[0], v[1], v[2], false);
                        case 4:
                            return DateDiff(v[0], v[1], v[2], v[3]);
                    }
                }
                catch (Exception ex)
                {
                    return ThrowParamsEx(n);
                }

                return ThrowParamsEx(n);
            });
            // Each date-part entry passes its own XPathFuncExpr to DatePortion, and that is the
            // only input that differs between YEAR and SECOND.
            _functions.Add("YEAR", (n, v, e, m) => v.Length == 1 ? DatePortion(v[0], n) : ThrowParamsEx(n));
            _functions.Add("MONTH", (n, v, e, m) => v.Length == 1 ? DatePortion(v[0], n) : ThrowParamsEx(n));
            _functions.Add("DAY", (n, v, e, m) => v.Length == 1 ? DatePortion(v[0], n) : ThrowParamsEx(n));
            _functions.Add("DAYWEEK", (n, v, e, m) => v.Length == 1 ? DatePortion(v[0], n) : ThrowParamsEx(n));
            _functions.Add("DAYYEAR", (n, v, e, m) => v.Length == 1 ? DatePortion(v[0], n) : ThrowParamsEx(n));
            _functions.Add("WEEKYEAR", (n, v, e, m) => v.Length == 1 ? DatePortion(v[0], n) : ThrowParamsEx(n));
            _functions.Add("HOUR", (n, v, e, m) => v.Length == 1 ? DatePortion(v[0], n) : ThrowParamsEx(n));
            _functions.Add("MINUTE", (n, v, e, m) => v.Length == 1 ? DatePortion(v[0], n) : ThrowParamsEx(n));
            _functions.Add("SECOND", (n, v, e, m) => v.Length == 1 ? DatePortion(v[0], n) : ThrowParamsEx(n));
            // FORMAT-DATE checks the count first, so DateStr only runs with exactly a value and a
            // format.
            _functions.Add("FORMAT-DATE", (n, v, e, m) => v.Length != 2 ? ThrowParamsEx(n) : DateStr(v[0], v[1]));

            /* Formatting */
            _functions.Add("FORMAT-NUM", (n, v, e, m) =>
            {
                // FORMAT-NUM takes a value, a format and an optional third argument, which is
                // passed to NumberStr as null when omitted. Any exception raised inside NumberStr
                // is reported as a parameter error.
                try
                {
                    if (v.Length == 2)
                        return NumberStr(v[0], v[1], null);
                    if (v.Length == 3)
                        return NumberStr(v[0], v[1], v[2]);
                }
                catch (Exception ex)
                {
                    return ThrowParamsEx(n);
                }

                return ThrowParamsEx(n);
            });

            /* Conditionals */
            _functions.Add("IF", (n, v, e, m) => v.Length == 3 ? IfThenElse(v[0], v[1], v[2]) : ThrowParamsEx(n));

            /* Value Lookups (Repeat group) */
            _functions.Add("VAL", (n, v, e, m) => v.Length != 1 ? ThrowParamsEx(n) : Val(v[0], m, e));

            /* Value Lookups (Multiple Selection) */
            _functions.Add("SELECTED", (n, v, e, m) => v.Length == 2 ? MultiSelected(v[0], v[1]) : ThrowParamsEx(n));
            // SELECTED and IS-SELECTED are two names for the same MultiSelected call on the same
            // two arguments.
            _functions.Add("IS-SELECTED", (n, v, e, m) => v.Length == 2 ? MultiSelected(v[0], v[1]) : ThrowParamsEx(n));
            _functions.Add("COUNT-SELECTED", (n, v, e, m) => v.Length == 1 ? CountSelected(v[0]) : ThrowParamsEx(n));
            _functions.Add("SELECTED-AT", (n, v, e, m) => v.Length != 2 ? ThrowParamsEx(n) : SelectedAt(v[0], v[1]));
            // CBOX turns the MultiSelected result into one of two single characters built from
            // code points. CBOXB uses the same character for the selected case and differs only in
            // the character used when the test fails.
            _functions.Add("CBOX", (n, v, e, m) => { if (v.Length != 2) { throw ParamsException(n); } else { return MultiSelected(v[0], v[1]) ? ((char)9745).ToString() : ((char)9746).ToString(); } });
            _functions.Add("CBOXB", (n, v, e, m) => { if (v.Length != 2) { throw ParamsException(n); } else { return MultiSelected(v[0], v[1]) ? ((char)9745).ToString() : ((char)9744).ToString(); } });

            /* Obscure stuff */
            _functions.Add("LINK", (n, v, e, m) => { if (v.Length != 2) { throw ParamsException(n); } return $"{v[1]}|{v[0]}"; });
            // COALESCE takes exactly two arguments and returns the second when IsNull holds for
            // the first. A nodeset first argument is unpacked only for that test. When the test
            // fails, the original nodeset itself is returned, not the unpacked value.
            _functions.Add("COALESCE", (n, v, e, m) => {
                if (v.Length != 2)
                {
                    throw ParamsException(n);
                }

                object objA = v[0];
                if (objA is XPathNodeset)
                    objA = Unpack(objA);

                if (IsNull(objA))
                {
                    return v[1];
                }
                else
                {
                    return v[0];
                }
            });
            // Math.Round with a digit count rounds midpoints to even, so ROUND(2.5, 0) gives 2 and
            // ROUND(3.5, 0) gives 4. Convert.ToInt32 also rounds a fractional digit count. A digit
            // count below 0 or above 15 makes Math.Round throw ArgumentOutOfRangeException.
            _functions.Add("ROUND", (n, v, e, m) =>
            {
                if (v.Length != 2) { throw ParamsException(n); }
                return Math.Round(ToNumeric(v[0]), Convert.ToInt32(ToNumeric(v[1])));
            });
            // POW takes the base first and the exponent second, so POW(2, 3) gives 8.
            _functions.Add("POW", (n, v, e, m) => { if (v.Length != 2) { throw ParamsException(n); } return Math.Pow(ToNumeric(v[0]), ToNumeric(v[1])); });
            // LOG takes the value first and the base second, so LOG(8, 2) gives 3.
            _functions.Add("LOG", (n, v, e, m) => { if (v.Length != 2) { throw ParamsException(n); } return Math.Log(ToNumeric(v[0]), ToNumeric(v[1])); });

            /* Trig and Cart */
            _functions.Add("ABS", (n, v, e, m) => v.Length == 1 ? Math.Abs(ToNumeric(v[0])) : ThrowParamsEx(n));
            _functions.Add("CEILING", (n, v, e, m) => v.Length == 1 ? Math.Ceiling(ToNumeric(v[0])) : ThrowParamsEx(n));
            _functions.Add("FLOOR", (n, v, e, m) => v.Length == 1 ? Math.Floor(ToNumeric(v[0])) : ThrowParamsEx(n));
            // The trigonometric entries work in radians, as Math does, so degree values need
            // RADIANS first: SIN(RADIANS(90)) gives 1.
            _functions.Add("SIN", (n, v, e, m) => v.Length == 1 ? Math.Sin(ToNumeric(v[0])) : ThrowParamsEx(n));
            _functions.Add("COS", (n, v, e, m) => v.Length == 1 ? Math.Cos(ToNumeric(v[0])) : ThrowParamsEx(n));
            _functions.Add("TAN", (n, v, e, m) => v.Length == 1 ? Math.Tan(ToNumeric(v[0])) : ThrowParamsEx(n));
            // ASIN and ACOS of a value outside -1 to 1 return NaN rather than throwing, as SQRT
            // does for a negative number.
            _functions.Add("ASIN", (n, v, e, m) => v.Length == 1 ? Math.Asin(ToNumeric(v[0])) : ThrowParamsEx(n));
            _functions.Add("ACOS", (n, v, e, m) => v.Length == 1 ? Math.Acos(ToNumeric(v[0])) : ThrowParamsEx(n));
            _functions.Add("ATAN", (n, v, e, m) => v.Length == 1 ? Math.Atan(ToNumeric(v[0])) : ThrowParamsEx(n));
            _functions.Add("SINH", (n, v, e, m) => v.Length == 1 ? Math.Sinh(ToNumeric(v[0])) : ThrowParamsEx(n));
            _functions.Add("COSH", (n, v, e, m) => v.Length == 1 ? Math.Cosh(ToNumeric(v[0])) : ThrowParamsEx(n));
            _functions.Add("TANH", (n, v, e, m) => v.Length == 1 ? Math.Tanh(ToNumeric(v[0])) : ThrowParamsEx(n));
            _functions.Add("SQRT", (n, v, e, m) => v.Length == 1 ? Math.Sqrt(ToNumeric(v[0])) : ThrowParamsEx(n));
            // PI, like the clock entries, does no argument check.
            _functions.Add("PI", (n, v, e, m) => Math.PI);
            // DEGREES and RADIANS convert through GeoUtils rather than Math.
            _functions.Add("DEGREES", (n, v, e, m) => v.Length == 1 ? GeoUtils.RadianToDegree(ToNumeric(v[0])) : ThrowParamsEx(n));
            _functions.Add("RADIANS", (n, v, e, m) => v.Length == 1 ? GeoUtils.DegreeToRadian(ToNumeric(v[0])) : ThrowParamsEx(n));
            // TRUNC drops the fraction toward zero, so TRUNC(-2.7) gives -2 while FLOOR(-2.7)
            // gives -3.
            _functions.Add("TRUNC", (n, v, e, m) => v.Length == 1 ? Math.Truncate(ToNumeric(v[0])) : ThrowParamsEx(n));

            /* String functions */
            _functions.Add("ISBLANK", (n, v, e, m) => v.Length != 1 ? ThrowParamsEx(n) : StringLength(v[0]) == 0);
            // ISBLANK and NOTBLANK both rest on StringLength, so a value counts as blank exactly
            // when StringLength reports zero.
            _functions.Add("NOTBLANK", (n, v, e, m) => v.Length != 1 ? ThrowParamsEx(n) : StringLength(v[0]) > 0);

            /* Media file processing */
            _functions.Add("IMGDATE", (n, v, e, m) => {
                // IMGDATE tries a shortcut first. When ImgDate hot data is present and the
                // argument is a nodeset whose data name equals HotDataFor, the stored value is
                // returned as a DateTime without reading any media. Both checks read static
                // members of EvaluationContext, not the e instance.
                if(v.Length != 1) {
                    throw ParamsException(n);
                }

                if (EvaluationContext.HasHotData(HotDataType.ImgDate) && v[0] is XPathNodeset)
                {
                    var name = (v[0] as XPathNodeset).GetDataName();
                    if (EvaluationContext.HotDataFor == name)
                    {
                        return (DateTime)EvaluationContext.GetHotData(HotDataType.ImgDate);
                    }
                }

                // Without the shortcut, the argument's text is handed to
                // SharedUtils.GetMediaCreateDate.
                return SharedUtils.GetMediaCreateDate(ToString(v[0], true));
            });

            /* GEO functions */
            _functions.Add("FORMAT-GEO", (n, v, e, m) => {
                // When the first argument gives no position, FORMAT-GEO returns an empty string,
                // so a blank location field formats as blank text.
                if (v.Length != 2)
                {
                    throw ParamsException(n);
                }

                GeoPosition pos = ToGeoPosition(v[0]);
                if (pos == null)
                {
                    return string.Empty;
                }

                // The format name compares without regard to case, so dms and DMS both reach
                // GetDisplayText. DDS and DDC differ only in the separator passed to
                // ToLatLonString, a space or a comma, and DIR formats only the heading.
                string format = ToString(v[1], true);
                if(format.FastEqualsIgnoreCase("DMS", false))
                {
                    return pos.GetDisplayText(false, MeasurementType.Metric, true) ?? string.Empty;
                }
                else if(format.FastEqualsIgnoreCase("DDS", false))
                {
                    return pos.ToLatLonString(' ') ?? string.Empty;
                }
                else if (format.FastEqualsIgnoreCase("DDC", false))
                {
                    return pos.ToLatLonString(',') ?? string.Empty;
                }
                else if (format.FastEqualsIgnoreCase("DIR", false))
                {
                    return GeoUtils.FormatGps(pos.Heading, "dir") ?? string.Empty;
                }

                return new XPathUnhandledException("FORMAT-GEO requires a format parameter of 'DMS', 'DDS' or 'DDC'");
            });
            // LAT, LON, ALTITUDE, ACCURACY and HEADING each return 0 when ToGeoPosition finds no
            // position, so a missing location cannot be told apart from a real zero by its value
            // alone.
            _functions.Add("LAT", (n, v, e, m) => {
                if (v.Length != 1)
                {
                    throw ParamsException(n);
                }

                var pos = ToGeoPosition(v[0]);
                return pos != null ? pos.Latitude : 0;
            });
            _functions.Add("LON", (n, v, e, m) => {
                if (v.Length != 1)
                {
                    throw ParamsException(n);
                }

                var pos = ToGeoPosition(v[0]);
                return pos != null ? pos.Longitude : 0;
            });
            _functions.Add("ALTITUDE", (n, v, e, m) => {
                if (v.Length != 1)
                {
                    throw ParamsException(n);
                }

                var pos = ToGeoPosition(v[0]);
                return pos != null ? pos.Altitude : 0;
            });
            _functions.Add("ACCURACY", (n, v, e, m) => {
                if (v.Length != 1)
                {
                    throw ParamsException(n);
                }

                var pos = ToGeoPosition(v[0]);
                return pos != null ? pos.Accuracy : 0;
            });
            _functions.Add("HEADING", (n, v, e, m) => {
                if (v.Length != 1)
                {
                    throw ParamsException(n);
                }

                var pos = ToGeoPosition(v[0]);
                return pos != null ? pos.Heading : 0;
            });

            // Unlike the position entries, the address entries return null when ToGeoAddress finds
            // no address. Each one reads a single GeoAddress property; this one reads
            // SubThoroughFare.
            _functions.Add("STREETNUM", (n, v, e, m) => {
                if (v.Length != 1)
                {
                    throw ParamsException(n);
                }

                GeoAddress add = ToGeoAddress(v[0]);
                return add != null ? add.SubThoroughFare : null;
            });
            _functions.Add("STREET", (n, v, e, m) => {
                if (v.Length != 1)
                {
                    throw ParamsException(n);
                }

                GeoAddress add = ToGeoAddress(v[0]);
                return add != null ? add.ThoroughFare : null;
            });
            _functions.Add("CITY", (n, v, e, m) => {
                if (v.Length != 1)
                {
                    throw ParamsException(n);
                }

                GeoAddress add = ToGeoAddress(v[0]);
                return add != null ? add.Locality : null;
            });
            _functions.Add("COUNTY", (n, v, e, m) => {
                if (v.Length != 1)
                {
                    throw ParamsException(n);
                }

                GeoAddress add = ToGeoAddress(v[0]);
                return add != null ? add.SubAdminArea : null;
            });
            _functions.Add("STATE", (n, v, e, m) => {
                if (v.Length != 1)
                {
                    throw ParamsException(n);
                }

                GeoAddress add = ToGeoAddress(v[0]);
                return add != null ? add.AdminArea : null;
            });
            _functions.Add("POSTCODE", (n, v, e, m) => {
                if (v.Length != 1)
                {
                    throw ParamsException(n);
                }

                GeoAddress add = ToGeoAddress(v[0]);
                return add != null ? add.PostalCode : null;
            });
            _functions.Add("COUNTRY", (n, v, e, m) => {
                if (v.Length != 1)
                {
                    throw ParamsException(n);
                }

                GeoAddress add = ToGeoAddress(v[0]);
                // COUNTRY returns the CountryISO property of the address.
                return add != null ? add.CountryISO : null;
            });
            // MIBETWEEN and KMBETWEEN return 0d when either end has no position. Otherwise they
            // return the GeoUtils distance in miles or kilometres.
            _functions.Add("MIBETWEEN", (n, v, e, m) => {
                if (v.Length != 2)
                {
                    throw ParamsException(n);
                }

                GeoPosition origin = ToGeoPosition(v[0]);
                GeoPosition dest = ToGeoPosition(v[1]);

                // Can't find the position(s)
                if (origin == null || dest == null)
                    return 0d;

                return GeoUtils.DistanceTo(origin, dest, GeoDistanceUnit.Miles);
            });
            _functions.Add("KMBETWEEN", (n, v, e, m) => {
                if (v.Length != 2)
                {
                    throw ParamsException(n);
                }

                GeoPosition origin = ToGeoPosition(v[0]);
                GeoPosition dest = ToGeoPosition(v[1]);

                // Can't find the position(s)
                if (origin == null || dest == null)
                    return 0d;

                return GeoUtils.DistanceTo(origin, dest, GeoDistanceUnit.Kms);
            });
            // INPOLYGON takes a point and a list of positions converted by ToGeoPositionList, and
            // it answers false when either one cannot be read.
            _functions.Add("INPOLYGON", (n, v, e, m) => {
                if (v.Length != 2)
                {
                    throw ParamsException(n);
                }

                GeoPosition point = ToGeoPosition(v[0]);
                List<GeoPosition> polygon = ToGeoPositionList(v[1]);

                // Can't find the position(s)
                if (point == null || polygon == null)
                    return false;

                return GeoUtils.IsInPolygon(point, polygon);
            });

            // IN and NOTIN share one helper, and NOTIN negates its result.
            _functions.Add("IN", (n, v, e, m) => v.Length != 2 ? ThrowParamsEx(n) : In(v[0], v[1]));
            _functions.Add("NOTIN", (n, v, e, m) => v.Length != 2 ? ThrowParamsEx(n) : !In(v[0], v[1]));

            /* Aggregate functions */
            _functions.Add("COUNT", delegate (XPathFuncExpr n, object[] v, EvaluationContext e, FormInstance m)
            {
                if (v.Length != 1)
                {
                    throw ParamsException(n);
                }

                // COUNT treats null or an empty string as an empty list and returns 0d. A
                // repeat-field nodeset is counted by RptCount with the instance and context. Any
                // other IList returns its Count as an int, so COUNT(SPLIT('a,b,c', ',')) gives 3.
                // Anything else is an error that names the function.
                if (v[0] == null || (v[0] as string) == string.Empty) return 0d;

                var rptNodeset = v[0] as XPathNodeset;
                if (rptNodeset != null)
                    return RptCount(rptNodeset, m, e);

                if (v[0] is IList)
                    return ((IList)v[0]).Count;

                throw new XPathUnhandledException("Function '" + n.FnName + "' requires a list of values or repeat field as parameter");
            });
            _functions.Add("SUM", delegate (XPathFuncExpr n, object[] v, EvaluationContext e, FormInstance m)
            {
                if (v.Length != 1)
                {
                    throw ParamsException(n);
                }

                if (v[0] == null || (v[0] as string) == string.Empty)
                    return 0d;

                // SUM, AVERAGE, MEDIAN, MAX and MIN share one shape. Null or an empty string gives
                // 0d, and a nodeset is replaced by RptListOfAnswers with true as its last
                // argument. The value must then be a List<double> or a List<string>; anything else
                // is an error that names the function.
                object valueList = v[0];
                XPathNodeset rptNodeset = v[0] as XPathNodeset;

                if (rptNodeset != null)
                    valueList = RptListOfAnswers(rptNodeset, m, e, true);

                var doubleList = valueList as List<double>;
                if (doubleList != null)
                    return doubleList.Count > 0 ? doubleList.Sum() : 0;

                var stringList = valueList as List<string>;
                if (stringList != null)
                {
                    if (stringList.Count == 0) return 0d;

                    try
                    {
                        // Null or empty strings count as 0, and the rest parse with
                        // SharedUtils.FormatCulture, so '1', '' and '2' sum to 3. A single entry
                        // that cannot be parsed turns the whole call into an
                        // XPathUnhandledException.
                        return stringList.Sum(s => s.IsNullOrEmpty() ? 0 : double.Parse(s, SharedUtils.FormatCulture));
                    }
                    catch (Exception)
                    {
                        throw new XPathUnhandledException("Function '" + n.FnName + "' could not convert parameter values to number");
                    }
                }

                throw new XPathUnhandledException("Function '" + n.FnName + "' requires a list of values or repeat field as parameter");
            });
            _functions.Add("AVERAGE", delegate (XPathFuncExpr n, object[] v, EvaluationContext e, FormInstance m)
            {
                if (v.Length != 1)
                {
                    throw ParamsException(n);
                }

                if (v[0] == null || (v[0] as string) == string.Empty)
                    return 0d;

                object valueList = v[0];
                XPathNodeset rptNodeset = v[0] as XPathNodeset;

                if (rptNodeset != null)
                    valueList = RptListOfAnswers(rptNodeset, m, e, true);

                var doubleList = valueList as List<double>;
                // The count check matters here because Average of an empty sequence throws
                // InvalidOperationException. An empty list gives 0 instead.
                if (doubleList != null)
                    return doubleList.Count > 0 ? doubleList.Average() : 0;

                var stringList = valueList as List<string>;
                if (stringList != null)
                {
                    if (stringList.Count == 0) return 0d;

                    try
                    {
                        // Empty entries count as zeros and stay in the divisor, so '4', '' and '2'
                        // average to 2, not 3.
                        return stringList.Average(s => s.IsNullOrEmpty() ? 0 : double.Parse(s, SharedUtils.FormatCulture));
                    }
                    catch (Exception)
                    {
                        throw new XPathUnhandledException("Function '" + n.FnName + "' could not convert parameter values to number");
                    }
                }

                throw new XPathUnhandledException("Function '" + n.FnName + "' requires a list of values or repeat field as parameter");
            });
            _functions.Add("MEDIAN", delegate (XPathFuncExpr n, object[] v, EvaluationContext e, FormInstance m)
            {
                // MEDIAN only requires at least one argument, and only the first one is read.
                if (v.Length < 1)
                {
                    throw ParamsException(n);
                }

                if (v[0] == null || (v[0] as string) == string.Empty)
                    return 0d;

                object valueList = v[0];
                XPathNodeset rptNodeset = v[0] as XPathNodeset;

                if (rptNodeset != null)
                    valueList = RptListOfAnswers(rptNodeset, m, e, true);

                var doubleList = valueList as List<double>;
                if (doubleList != null)
                {
                    if (doubleList.Count > 0)
                    {
                        var salList = doubleList.OrderBy(x => x).ToList();
                        // mid is the middle position of the sorted list. The two indexes used are
                        // the floor of mid and the floor of mid + 0.5. With 4 values mid is 1.5,
                        // so elements 1 and 2 are averaged. With 3 values mid is 1 and both
                        // indexes are 1, which gives the single middle value.
                        double mid = (doubleList.Count - 1) / 2.0;
                        return (Convert.ToDouble(salList[(int)(mid)]) + Convert.ToDouble(salList[(int)(mid + .5)])) / 2;
                    }

                    return 0d;
                }


                var stringList = valueList as List<string>;
                if (stringList != null)
                {
                    if (stringList.Count == 0) return 0d;

                    try
                    {
                        // The string list is parsed, with empties as 0, and sorted before the same
                        // middle-index step. So '3', '' and '1' become 0, 1, 3, and the median is
                        // 1.
                        var salList = stringList.Select(s => s.IsNullOrEmpty() ? 0 : double.Parse(s, SharedUtils.FormatCulture)).OrderBy(x => x).ToList();
                        double mid = (salList.Count - 1) / 2.0;
                        return (Convert.ToDouble(salList[(int)(mid)]) + Convert.ToDouble(salList[(int)(mid + .5)])) / 2;
                    }
                    catch (Exception)
                    {
                        throw new XPathUnhandledException("Function '" + n.FnName + "' could not convert parameter values to number");
                    }
                }

                throw new XPathUnhandledException("Function '" + n.FnName + "' requires a list of values or repeat field as parameter");
            });
            // MAX and MIN take either two scalars, compared through ToNumeric, or one list or
            // repeat field. MAX(3, 7) gives 7.
            _functions.Add("MAX", delegate (XPathFuncExpr n, object[] v, EvaluationContext e, FormInstance m)
            {
                if (v.Length != 1 && v.Length != 2)
                {
                    throw ParamsException(n);
                }

                if (v.Length == 2)
                    return Math.Max(ToNumeric(v[0]), ToNumeric(v[1]));

                if (v[0] == null || (v[0] as string) == string.Empty)
                    return 0d;

                object valueList = v[0];
                XPathNodeset rptNodeset = v[0] as XPathNodeset;

                if (rptNodeset != null)
                    valueList = RptListOfAnswers(rptNodeset, m, e, true);

                var doubleList = valueList as List<double>;
                // Max of an empty sequence throws, so the count check returns 0 instead. MIN below
                // does the same.
                if (doubleList != null)
                    return doubleList.Count > 0 ? doubleList.Max() : 0;

                var stringList = valueList as List<string>;
                if (stringList != null)
                {
                    if (stringList.Count == 0) return 0d;

                    try
                    {
                        // Blank entries count as 0 here too, so a list of negative numbers that
                        // contains one blank has a maximum of 0.
                        return stringList.Max(s => s.IsNullOrEmpty() ? 0 : double.Parse(s, SharedUtils.FormatCulture));
                    }
                    catch (Exception)
                    {
                        throw new XPathUnhandledException("Function '" + n.FnName + "' could not convert parameter values to number");
                    }
                }

                throw new XPathUnhandledException("Function '" + n.FnName + "' requires a list of values or repeat field as parameter");
            });
            _functions.Add("MIN", delegate (XPathFuncExpr n, object[] v, EvaluationContext e, FormInstance m)
            {
                if (v.Length != 1 && v.Length != 2)
                {
                    throw ParamsException(n);
                }

                if (v.Length == 2)
                    return Math.Min(ToNumeric(v[0]), ToNumeric(v[1]));

                if (v[0] == null || (v[0] as string) == string.Empty)
                    return 0d;

                object valueList = v[0];
                XPathNodeset rptNodeset = v[0] as XPathNodeset;

                if (rptNodeset != null)
                    valueList = RptListOfAnswers(rptNodeset, m, e, true);

                var doubleList = valueList as List<double>;
                if (doubleList != null)
                    return doubleList.Count > 0 ? doubleList.Min() : 0;

                var stringList = valueList as List<string>;
                if (stringList != null)
                {
                    if (stringList.Count == 0) return 0d;

                    try
                    {
                        // In the same way, a blank entry makes 0 a candidate, so MIN over '3', ''
                        // and '5' gives 0.
                        return stringList.Min(s => s.IsNullOrEmpty() ? 0 : double.Parse(s, SharedUtils.FormatCulture));
                    }
                    catch (Exception)
                    {
                        throw new XPathUnhandledException("Function '" + n.FnName + "' could not convert parameter values to number");
                    }
                }

                throw new XPathUnhandledException("Function '" + n.FnName + "' requires a list of values or repeat field as parameter");
            });
            // FIRST and LAST differ from the numeric aggregates. Null or empty input gives an
            // empty string, and RptListOfAnswers is called with false. A string list is returned
            // as text without parsing, although an empty double list still gives 0.
            _functions.Add("FIRST", delegate (XPathFuncExpr n, object[] v, EvaluationContext e, FormInstance m)
            {
                if (v.Length != 1)
                {
                    throw ParamsException(n);
                }

                if (v[0] == null || (v[0] as string) == string.Empty)
                    return string.Empty;

                object valueList = v[0];
                XPathNodeset rptNodeset = v[0] as XPathNodeset;

                if (rptNodeset != null)
                    valueList = RptListOfAnswers(rptNodeset, m, e, false);

                var doubleList = valueList as List<double>;
                if (doubleList != null)
                    return doubleList.Count > 0 ? doubleList.First() : 0;

                var stringList = valueList as List<string>;
                if (stringList != null)
                {
                    if (stringList.Count > 0)
                        return stringList.First();

                    return string.Empty;
                }
                                
                throw new XPathUnhandledException("Function '" + n.FnName + "' requires a list of values or repeat field as parameter");
            });
            // LAST mirrors FIRST but takes the final element.
            _functions.Add("LAST", (n, v, e, m) =>
            {
                if (v.Length != 1)
                {
                    throw ParamsException(n);
                }

                if (v[0] == null || (v[0] as string) == string.Empty)
                    return string.Empty;

                object valueList = v[0];
                XPathNodeset rptNodeset = v[0] as XPathNodeset;

                if (rptNodeset != null)
                    valueList = RptListOfAnswers(rptNodeset, m, e, false);

                var doubleList = valueList as List<double>;
                if (doubleList != null)
                    return doubleList.Count > 0 ? doubleList.Last() : 0;

                var stringList = valueList as List<string>;
                if (stringList != null)
                {
                    if (stringList.Count > 0)
                        return stringList.Last();

                    return string.Empty;
                }

                throw new XPathUnhandledException("Function '" + n.FnName + "' requires a list of values or repeat field as parameter");
            });

            // POSITION passes the whole argument array to RptPosition with no count check here.
            // PRIOR accepts one or two arguments and also passes the form instance to RptPrior.
            _functions.Add("POSITION", (n, v, e, m) => RptPosition(v, e));
            _functions.Add("PRIOR", (n, v, e, m) => v.Length == 1 || v.Length == 2 ? RptPrior(v, m, e) : ThrowParamsEx(n));

            /* Take comma join data and present as list */
            _functions.Add("LIST", BackCompatJan2017_ListRegexNotDynamic);
            // LIST is bound to a separate method group, while TOLIST calls ToList with a null
            // final argument. Both names are in the inner-argument list built at the top of the
            // constructor.
            _functions.Add("TOLIST", (n, v, e, m) => ToList(n, v, e, m, null));

            /* String manipulation */
            _functions.Add("CONCAT", delegate (XPathFuncExpr n, object[] v, EvaluationContext e, FormInstance m)
            {
                // CONCAT needs at least one argument. A single nodeset argument is expanded with
                // ToArgList, so a repeat field's answers are concatenated. Otherwise every
                // argument is joined with an empty separator.
                if (v.Length < 1)
                {
                    throw ParamsException(n);
                }

                // Support for 'passing through' repeat group answers
                if (v.Length == 1 && v[0] is XPathNodeset)
                    return Join(string.Empty, ((XPathNodeset)v[0]).ToArgList());

                // Assume standard 'comma join' style list of values
                return Join(string.Empty, v);
            });
            _functions.Add("JOIN", delegate (XPathFuncExpr n, object[] v, EvaluationContext e, FormInstance m)
            {
                // The first argument is the separator. With exactly two arguments and a nodeset in
                // second place, the nodeset's values are joined. In every other case, the
                // arguments after the separator are taken through SubsetArgList.
                if (v.Length < 1)
                {
                    throw ParamsException(n);
                }

                // Support for 'passing through' repeat group answers
                if (v.Length == 2 && v[1] is XPathNodeset)
                    return Join(v[0], ((XPathNodeset)v[1]).ToArgList());

                // Assume standard 'comma join' style list of values
                return Join(v[0], SubsetArgList(v, 1));
            });
            // SUBSTR takes a string, a start and an optional third argument, which is passed to
            // Substring as null when omitted.
            _functions.Add("SUBSTR", (n, v, e, m) => { if (v.Length < 2 || v.Length > 3) { throw ParamsException(n); } return Substring(v[0], v[1], (v.Length == 3) ? v[2] : null); });
            _functions.Add("SUBSTITUTE", (n, v, e, m) => { if (v.Length != 3) { throw ParamsException(n); } return Substitute(v[0], v[1], v[2]); });

            _functions.Add("CONTAINS", delegate (XPathFuncExpr n, object[] v, EvaluationContext e, FormInstance m)
            {
                if (v.Length != 2)
                {
                    throw ParamsException(n);
                }

                // CONTAINS compares ordinally and ignores case, so CONTAINS('Hello', 'ELL') is
                // true. An empty search string is found at index 0, which makes the result true
                // for any first argument.
                string s1 = ToString(v[0], true);
                string s2 = ToString(v[1], true);

                // Case-insensitive match
                return s1.IndexOf(s2, StringComparison.OrdinalIgnoreCase) >= 0;
            });
            _functions.Add("INDEXOF", delegate (XPathFuncExpr n, object[] v, EvaluationContext e, FormInstance m)
            {
                if (v.Length < 2 || v.Length > 4)
                {
                    throw ParamsException(n);
                }

                // INDEXOF returns a double position, or -1 when nothing is found. Unlike CONTAINS,
                // it calls IndexOf without a comparison type, so the match is case-sensitive and
                // uses the current culture. A start index begins the search there:
                // INDEXOF('banana', 'an', 2) gives 3. A count limits the characters searched, and
                // a start or count outside the string throws ArgumentOutOfRangeException.
                double result = -1d;

                string s1 = ToString(v[0], true);
                string s2 = ToString(v[1], true);

                if(v.Length == 2)
                {
                    return (double)s1.IndexOf(s2);
                }

                if (v.Length == 3)
                {
                    var startIndex = (int)ToInt(v[2]);
                    result = s1.IndexOf(s2, startIndex);
                }
                else if(v.Length == 4)
                {
                    var startIndex = (int)ToInt(v[2]);
                    var count = (int)ToInt(v[3]);

                    result = s1.IndexOf(s2, startIndex, count);
                }

                return result;
            });
            _functions.Add("SPLIT", delegate (XPathFuncExpr n, object[] v, EvaluationContext e, FormInstance m)
            {
                if (v.Length < 2 || v.Length > 3)
                {
                    throw ParamsException(n);
                }

                string s1 = ToString(v[0], true);
                string s2 = ToString(v[1], true);
                // Splitting keeps empty entries, so 'a,,b' split on ',' gives 'a', '' and 'b'.
                // Without a third argument, the whole List<string> is returned, and COUNT and the
                // numeric aggregates accept it.
                string[] parts = s1.Split(new string[] { s2 }, StringSplitOptions.None);

                if(v.Length == 3)
                {
                    // With a third argument, one part is returned by zero-based position. A
                    // negative or too-large index gives null, as in SPLIT('a,b', ',', 5).
                    var index = (int)ToInt(v[2]);
                    if(index >= 0 && index < parts.Length)
                        return parts[index];

                    // Split element index is out of range, return NULL
                    return null;
                }

                return parts.ToList();
            });

            _functions.Add("STARTSWITH", delegate (XPathFuncExpr n, object[] v, EvaluationContext e, FormInstance m)
            {
                if (v.Length != 2)
                {
                    throw ParamsException(n);
                }

                string s1 = ToString(v[0], true);
                string s2 = ToString(v[1], true);

                // STARTSWITH compares ordinally and ignores case, as CONTAINS does.
                return s1.StartsWith(s2, StringComparison.OrdinalIgnoreCase);
            });
            _functions.Add("LOWER", delegate (XPathFuncExpr n, object[] v, EvaluationContext e, FormInstance m)
            {
                if (v.Length != 1)
                {
                    throw ParamsException(n);
                }

                // LOWER and UPPER call ToLower and ToUpper without a culture, so they follow the
                // current culture's casing rules.
                return ToString(v[0],true).ToLower();
            });
            _functions.Add("UPPER", delegate (XPathFuncExpr n, object[] v, EvaluationContext e, FormInstance m)
            {
                if (v.Length != 1)
                {
                    throw ParamsException(n);
                }

                return ToString(v[0], true).ToUpper();
            });

            // STRING-LENGTH exposes the same StringLength helper that ISBLANK and NOTBLANK test.
            _functions.Add("STRING-LENGTH", (n, v, e, m) => v.Length == 1 ? StringLength(v[0]) : ThrowParamsEx(n));
            _functions.Add("CHECKLIST", delegate (XPathFuncExpr n, object[] v, EvaluationContext e, FormInstance m)
            {
                // CHECKLIST needs at least two leading arguments, which go to Checklist first. The
                // values to check follow them. They come either as one nodeset in third place,
                // expanded with ToArgList, or as the remaining arguments from index 2.
                if (v.Length < 2)
                {
                    throw ParamsException(n);
                }

                if (v.Length == 3 && v[2] is XPathNodeset)
                    return Checklist(v[0], v[1], ((XPathNodeset)v[2]).ToArgList());

                return Checklist(v[0], v[1], SubsetArgList(v, 2));
            });
            _functions.Add("WEIGHTED-CHECKLIST", delegate (XPathFuncExpr n, object[] v, EvaluationContext e, FormInstance m)
            {
                // WEIGHTED-CHECKLIST needs an even count of at least two. The low-bit test rejects
                // odd counts, so 2, 4 and 6 pass while 3 and 5 fail. After the two leading
                // arguments, values and weights come in pairs.
                if (v.Length < 2 || (v.Length & 1) != 0)
                {
                    throw ParamsException(n);
                }

                // When both values and weights are nodesets, their expanded lists must have the
                // same length. Otherwise a type mismatch is raised before ChecklistWeighted runs.
                if (v.Length == 4 && v[2] is XPathNodeset && v[3] is XPathNodeset)
                {
                    object[] valuesToCheck = ((XPathNodeset)v[2]).ToArgList();
                    object[] weights = ((XPathNodeset)v[3]).ToArgList();
                    if (valuesToCheck.Length != weights.Length)
                    {
                        throw new XPathTypeMismatchException("WEIGHTED-CHECKLIST: nodesets not same length");
                    }
                    return ChecklistWeighted(v[0], v[1], valuesToCheck, weights);
                }

                // In every other case, values are drawn with SubsetArgList from index 2 and
                // weights from index 3, each with 2 as the last argument. This matches the value,
                // weight, value, weight order that the even-count check allows.
                return ChecklistWeighted(v[0], v[1], SubsetArgList(v, 2, 2), SubsetArgList(v, 3, 2));
            });

            /* Regular expression */
            _functions.Add("REGEX", (n, v, e, m) => v.Length == 2 ? RunRegex(v[0], v[1]) : ThrowParamsEx(n));
            // REGEX takes two arguments and REPLACE three, and each hands them to its helper in
            // order.
            _functions.Add("REPLACE", (n, v, e, m) => v.Length != 3 ? ThrowParamsEx(n) : Replace(v[0], v[1], v[2]));

            /* RANDOM String and Uuid */
            _functions.Add("RANDOM", (n, v, e, m) =>
            {
                // With no argument, RANDOM returns a double from Random.NextDouble that is at
                // least 0 and below 1, using a new Random on each call. With one argument, it
                // returns a code of that length from SharedUtils.GenerateRandomCode.
                if (v.Length > 1) { throw ParamsException(n); }
                if (v.Length == 0) { return new Random().NextDouble(); }
                return SharedUtils.GenerateRandomCode((int)ToInt(v[0]), true);
            });
            // RANDOMSTR calls the same generator with false as its second argument and upper-cases
            // the result.
            _functions.Add("RANDOMSTR", (n, v, e, m) => { if (v.Length != 1) { throw ParamsException(n); } return SharedUtils.ToUpperSafe(SharedUtils.GenerateRandomCode((int)ToInt(v[0]), false)); });
            // UUID and GUID are two names for one call that returns a new GuidComb value as a
            // string. Neither accepts arguments.
            _functions.Add("UUID", (n, v, e, m) => v.Length != 0 ? ThrowParamsEx(n) : GuidComb.New().ToString());
            _functions.Add("GUID", (n, v, e, m) => v.Length != 0 ? ThrowParamsEx(n) : GuidComb.New().ToString());

            // File Uri
            _functions.Add("FILEURL", (n, v, e, m) => ToFileUrl(n, v, e));
            // FILEURL and IMGURL share ToFileUrl, which receives the argument array and the
            // context; no count check happens here.
            _functions.Add("IMGURL", (n, v, e, m) => ToFileUrl(n, v, e));

            /* ** Specialized 'extension' functions ** */
            _functions.Add("HTTPSTATUS", (n, v, e, m) => {

                // HTTPSTATUS matches FormulaUtils.DigitPrefixRegex against the argument's text and
                // returns the first group. It returns an empty string when there is no match, and
                // the result stays text rather than a number.
                if(v.Length != 1) { throw ParamsException(n); }

                var match = FormulaUtils.DigitPrefixRegex.Match(ToString(v[0], true));
                if (!match.Success)
                    return string.Empty;

                return match.Groups[1].Value;
            });
            _functions.Add("JSONVAL", (n, v, e, m) => {
                // JSONVAL and JSONLIST pass the whole argument array to JsonPath, with true for a
                // single value and false for a list. The as casts turn a result of any other type
                // into null.
                return JsonPath(n, v, true) as string;
            });
            _functions.Add("JSONLIST", (n, v, e, m) => {
                return JsonPath(n, v, false) as List<string>;
            });

            _functions.Add("XMLVAL", (n, v, e, m) => {
                // XMLVAL and XMLLIST follow the same pattern through XmlPath.
                return XmlPath(n, v, true) as string;
            });
            _functions.Add("XMLLIST", (n, v, e, m) => {
                return XmlPath(n, v, false) as List<string>;
            });

            _functions.Add("STEP-COMPLETED", delegate (XPathFuncExpr n, object[] v, EvaluationContext e, FormInstance m)
            {
                // STEP-COMPLETED and STEP-CURRENT read fixed keys from e.BuiltInValues. They
                // return an empty string when the key is absent, so a context without these values
                // gives blank text rather than an error.
                if (v.Length != 0)
                {
                    throw ParamsException(n);
                }

                if (!e.BuiltInValues.ContainsKey("STEP-COMPLETED"))
                    return string.Empty;

                return e.BuiltInValues["STEP-COMPLETED"];
            });

            _functions.Add("STEP-CURRENT", delegate (XPathFuncExpr n, object[] v, EvaluationContext e, FormInstance m)
            {
                if (v.Length != 0)
                {
                    throw ParamsException(n);
                }

                if (!e.BuiltInValues.ContainsKey("STEP-CURRENT"))
                    return string.Empty;

                return e.BuiltInValues["STEP-CURRENT"];
            });

            _functions.Add("STEP-ISCURRENT", delegate (XPathFuncExpr n, object[] v, EvaluationContext e, FormInstance m)
            {
                if (v.Length != 1)
                {
                    throw ParamsException(n);
                }

                // If not mobile context, assume current step
                if (!e.BuiltInValues.ContainsKey("STEP-CURRENT"))
                    return true;

                // When the key is present, an empty current step still counts as current for any
                // step id. Otherwise the ids compare without regard to case, so
                // STEP-ISCURRENT('s1') is true when the current step is 'S1'.
                string stepId = ToString(v[0], true);
                string currentStepId = e.BuiltInValues["STEP-CURRENT"];

                return currentStepId == string.Empty ||
                       currentStepId.FastEqualsIgnoreCase(stepId, false);
            });

            _functions.Add("STEP-RESULT", delegate (XPathFuncExpr n, object[] v, EvaluationContext e, FormInstance m)
            {
                if (v.Length != 1)
                {
                    throw ParamsException(n);
                }

                // The step id is upper-cased into the key, so STEP-RESULT('abc') looks up
                // 'STEP-ABC-RESULT'. STEP-EMAIL, STEP-FIRST and STEP-LAST build their keys the
                // same way with their own suffix, and each returns an empty string when the key is
                // missing.
                string stepId = ToString(v[0], true).ToUpperSafe();
                string stepResultName = $"STEP-{stepId}-RESULT";

                if (e.BuiltInValues.ContainsKey(stepResultName))
                {
                    return e.BuiltInValues[stepResultName];
                }

                return string.Empty;
            });

            _functions.Add("STEP-EMAIL", delegate (XPathFuncExpr n, object[] v, EvaluationContext e, FormInstance m)
            {
                if (v.Length != 1)
                {
                    throw ParamsException(n);
                }

                string stepId = ToString(v[0], true).ToUpperSafe();
                string stepEmailName = $"STEP-{stepId}-EMAIL";

                if (e.BuiltInValues.ContainsKey(stepEmailName))
                {
                    return e.BuiltInValues[stepEmailName];
                }

                return string.Empty;
            });

            _functions.Add("STEP-FIRST", delegate (XPathFuncExpr n, object[] v, EvaluationContext e, FormInstance m)
            {
                if (v.Length != 1)
                {
                    throw ParamsException(n);
                }

                string stepId = ToString(v[0], true).ToUpperSafe();
                string stepTaker = $"STEP-{stepId}-FIRST";

                if (e.BuiltInValues.ContainsKey(stepTaker))
                {
                    return e.BuiltInValues[stepTaker];
                }

                return string.Empty;
            });

            _functions.Add("STEP-LAST", delegate (XPathFuncExpr n, object[] v, EvaluationContext e, FormInstance m)
            {
                if (v.Length != 1)
                {
                    throw ParamsException(n);
                }

                string stepId = ToString(v[0], true).ToUpperSafe();
                string stepTaker = $"STEP-{stepId}-LAST";

                if (e.BuiltInValues.ContainsKey(stepTaker))
                {
                    return e.BuiltInValues[stepTaker];
                }

                return string.Empty;
            });

            _functions.Add("GLOBALVAL", delegate (XPathFuncExpr n, object[] v, EvaluationContext e, FormInstance m)
            {
                if (v.Length != 1)
                {
                    throw ParamsException(n);
                }

                // GLOBALVAL, ORGMETA, USERMETA and TASK all use the same lookup: a fixed prefix
                // plus the upper-cased argument. GLOBALVAL('rate') reads 'GLOBAL-RATE', and a
                // missing key gives an empty string.
                string key = $"GLOBAL-{ToString(v[0], true).ToUpperSafe()}";
                if (e.BuiltInValues.ContainsKey(key))
                {
                    return e.BuiltInValues[key];
                }

                return string.Empty;
            });

            _functions.Add("ORGMETA", delegate (XPathFuncExpr n, object[] v, EvaluationContext e, FormInstance m)
            {
                if (v.Length != 1)
                {
                    throw ParamsException(n);
                }

                string key = $"ORGMETA-{ToString(v[0], true).ToUpperSafe()}";
                if (e.BuiltInValues.ContainsKey(key))
                {
                    return e.BuiltInValues[key];
                }

                return string.Empty;
            });

            _functions.Add("USERMETA", delegate (XPathFuncExpr n, object[] v, EvaluationContext e, FormInstance m)
            {
                if (v.Length != 1)
                {
                    throw ParamsException(n);
                }

                string key = $"USERMETA-{ToString(v[0], true).ToUpperSafe()}";
                if (e.BuiltInValues.ContainsKey(key))
                {
                    return e.BuiltInValues[key];
                }

                return string.Empty;
            });

            _functions.Add("USERINGROUP", delegate (XPathFuncExpr n, object[] v, EvaluationContext e, FormInstance m)
            {
                // USERINGROUP needs at least one argument and reads only the first. Membership
                // means that the key made of 'USERGROUP-' plus the upper-cased name exists,
                // whatever value it holds.
                if (v.Length == 0)
                {
                    throw ParamsException(n);
                }

                string group = $"USERGROUP-{ToString(v[0], true).ToUpperSafe()}";
                if (e.BuiltInValues.ContainsKey(group))
                {
                    return true;
                }

                return false;
            });

            _functions.Add("TASK", delegate (XPathFuncExpr n, object[] v, EvaluationContext e, FormInstance m)
            {
                if (v.Length != 1)
                {
                    throw ParamsException(n);
                }

                string key = $"TASK-{ToString(v[0], true).ToUpperSafe()}";
                if (e.BuiltInValues.ContainsKey(key))
                {
                    return e.BuiltInValues[key];
                }

                return string.Empty;
            });

            _functions.Add("TASK-FIRSTAVAILABLE", delegate (XPathFuncExpr n, object[] v, EvaluationContext e, FormInstance m)
            {
                if (v.Length > 1)
                {
                    ThrowParamsEx(n);
                }

                // The result is the TaskCommon id, optionally followed by '|' and the argument
                // text, so an argument of 'team' gives the id, a bar and then 'team'.
                // TASK-FIRSTTOCLAIM and TASK-ALLTOCOMPLETE build their results the same way from
                // their own TaskCommon ids.
                string result = TaskCommon.FirstAvailableId.ToString();
                if (v.Length == 1)
                {
                    result += "|" + ToString(v[0], true);
                }

                return result;
            });

            _functions.Add("TASK-FIRSTTOCLAIM", delegate (XPathFuncExpr n, object[] v, EvaluationContext e, FormInstance m)
            {
                if (v.Length > 1)
                {
                    ThrowParamsEx(n);
                }

                string result = TaskCommon.FirstToClaimId.ToString();
                if (v.Length == 1)
                {
                    result += "|" + ToString(v[0], true);
                }

                return result;
            });

            _functions.Add("TASK-ALLTOCOMPLETE", delegate (XPathFuncExpr n, object[] v, EvaluationContext e, FormInstance m)
            {
                if (v.Length > 1)
                {
                    ThrowParamsEx(n);
                }

                string result = TaskCommon.AllToCompleteId.ToString();
                if (v.Length == 1)
                {
                    result += "|" + ToString(v[0], true);
                }

                return result;
            });

            _functions.Add("EVAL", delegate (XPathFuncExpr n, object[] v, EvaluationContext e, FormInstance m)
            {
                // EVAL treats its first argument as a formula template and the other arguments as
                // values. Every argument is first turned into text. Two placeholder passes then
                // build a formula string, which is parsed and evaluated on its own.
                if (v.Length < 1)
                {
                    ThrowParamsEx(n);
                }

                // Convert all args to strings
                string[] argStrings = v.Select(arg => arg as string ?? ToString(arg, true)).ToArray();

                // Regex to expand moustache expressions {{ # }} that relate to parameter index for arg's
                string checkString = Regex.Replace(argStrings[0],
                                                   @"\{\{(.*?)\}\}",
                                                   a =>
                                                   {
                                                       try
                                                       {
                                                           // A {{i}} placeholder becomes argument i + 1 in
                                                           // single quotes, so EVAL('{{0}} + 1', '5') produces
                                                           // the formula text '5' + 1. An index that is not
                                                           // numeric or is out of range throws inside the try
                                                           // and becomes ''.
                                                           int index = Int32.Parse(a.Groups[1].Value.Trim());

                                                           // 'Index' relates to the index of the parameter but we need to add one to account for our format string
                                                           return "'" + argStrings[index + 1] + "'";
                                                       }
                                                       catch
                                                       {
                                                           return "''";
                                                       }
                                                   },
                                                   RegexOptions.Compiled);

                // Now expand '$' placeholders
                checkString = Regex.Replace(checkString,
                                            @"(?<FormulaPlaceholder>\$(target|this)[0-9]*)|\$(?<EvalNumericPlaceholder>[0-9]+)",
                                            o =>
                                            {
                                                // In the second pass, $this or $target, optionally
                                                // followed by digits, is looked up as a variable in
                                                // the current context, and a $n placeholder takes
                                                // argument n + 1. If that argument itself is a $this
                                                // or $target reference, the variable's value is
                                                // used. Otherwise the text is quoted as is, and a
                                                // variable that is not found leaves the placeholder
                                                // text quoted.
                                                try
                                                {

                                                    // Get the string we want to evaluate in our wrapping formula e.g. if placeholder is $0 then we want to evaluate 'arg0' which is index 1 because of the format string
                                                    string expr = (o.Groups["FormulaPlaceholder"].Success) ? o.Groups["FormulaPlaceholder"].Value : argStrings[Int32.Parse(o.Groups["EvalNumericPlaceholder"].Value.Trim()) + 1];

                                                    // Handle '$this' and '$target' placeholders
                                                    Match match = Regex.Match(expr, @"\$((target|this)[0-9]*)");

                                                    object target = null;
                                                    if (match.Success)
                                                    {
                                                        target = e?.GetVariable(match.Groups[1].Value);
                                                    }

                                                    return (target != null) ? $"'{target}'" : $"'{expr}'";
                                                }
                                                catch
                                                {
                                                    return "''";
                                                }
                                            },
                                            RegexOptions.Compiled);

                // If we have nothing left then presume null result
                if (checkString.IsNullOrEmpty())
                {
                    // An empty template leaves nothing to parse, so the result is an empty string.
                    return string.Empty;
                }

                try
                {
                    // Now parse our formula string and exec (in a 'clean' environment)
                    XPathExpression expr = XPathParseTool.ParseXPath(checkString);
                    // The parsed formula is evaluated against a new instance holding only a root
                    // element and a new EvaluationContext(false), not against m or e. Field
                    // references inside it therefore do not see the current form's data. Any parse
                    // or evaluation failure gives an empty string.
                    var dataModel = new FormInstance(new TreeElement("root"));
                    var evalContext = new EvaluationContext(false);

                    return ToString(expr.Eval(dataModel, evalContext), true);
                }
                catch
                {
                    return string.Empty;
                }
            });

            // Financial functions
            _functions.Add("PV", (n, v, e, m) => ExcelFinancialFunction(n, v) ?? string.Empty);
            // Each financial entry passes its own XPathFuncExpr and the arguments to
            // ExcelFinancialFunction, and a null result becomes an empty string rather than null.
            _functions.Add("FV", (n, v, e, m) => ExcelFinancialFunction(n, v) ?? string.Empty);
            _functions.Add("PMT", (n, v, e, m) => ExcelFinancialFunction(n, v) ?? string.Empty);
            _functions.Add("NPER", (n, v, e, m) => ExcelFinancialFunction(n, v) ?? string.Empty);
            _functions.Add("IPMT", (n, v, e, m) => ExcelFinancialFunction(n, v) ?? string.Empty);
            _functions.Add("PPMT", (n, v, e, m) => ExcelFinancialFunction(n, v) ?? string.Empty);
            _functions.Add("CUMIPMT", (n, v, e, m) => ExcelFinancialFunction(n, v) ?? string.Empty);
            _functions.Add("CUMPRINC", (n, v, e, m) => ExcelFinancialFunction(n, v) ?? string.Empty);
            _functions.Add("ISPMT", (n, v, e, m) => ExcelFinancialFunction(n, v) ?? string.Empty);
            _functions.Add("FVSCHEDULE", (n, v, e, m) => ExcelFinancialFunction(n, v) ?? string.Empty);
            _functions.Add("IRR", (n, v, e, m) => ExcelFinancialFunction(n, v) ?? string.Empty);
            _functions.Add("NPV", (n, v, e, m) => ExcelFinancialFunction(n, v) ?? string.Empty);
            _functions.Add("MIRR", (n, v, e, m) => ExcelFinancialFunction(n, v) ?? string.Empty);
            _functions.Add("XIRR", (n, v, e, m) => ExcelFinancialFunction(n, v) ?? string.Empty);
            _functions.Add("DB", (n, v, e, m) => ExcelFinancialFunction(n, v) ?? string.Empty);
            _functions.Add("SLN", (n, v, e, m) => ExcelFinancialFunction(n, v) ?? string.Empty);
            _functions.Add("SYD", (n, v, e, m) => ExcelFinancialFunction(n, v) ?? string.Empty);
            _functions.Add("DDB", (n, v, e, m) => ExcelFinancialFunction(n, v) ?? string.Empty);
            _functions.Add("VDB", (n, v, e, m) => ExcelFinancialFunction(n, v) ?? string.Empty);
            _functions.Add("AMORLINC", (n, v, e, m) => ExcelFinancialFunction(n, v) ?? string.Empty);
            _functions.Add("AMORDEGRC", (n, v, e, m) => ExcelFinancialFunction(n, v) ?? string.Empty);
            _functions.Add("COUPDAYS", (n, v, e, m) => ExcelFinancialFunction(n, v) ?? string.Empty);
            _functions.Add("COUPDAYSBS", (n, v, e, m) => ExcelFinancialFunction(n, v) ?? string.Empty);
            _functions.Add("COUPDAYSNC", (n, v, e, m) => ExcelFinancialFunction(n, v) ?? string.Empty);
            _functions.Add("COUPNUM", (n, v, e, m) => ExcelFinancialFunction(n, v) ?? string.Empty);
            _functions.Add("COUPPCD", (n, v, e, m) => ExcelFinancialFunction(n, v) ?? string.Empty);
            _functions.Add("COUPNCD", (n, v, e, m) => ExcelFinancialFunction(n, v) ?? string.Empty);
            _functions.Add("ACCRINTM", (n, v, e, m) => ExcelFinancialFunction(n, v) ?? string.Empty);
            _functions.Add("ACCRINT", (n, v, e, m) => ExcelFinancialFunction(n, v) ?? string.Empty);
            _functions.Add("PRICE", (n, v, e, m) => ExcelFinancialFunction(n, v) ?? string.Empty);
            _functions.Add("PRICEMAT", (n, v, e, m) => ExcelFinancialFunction(n, v) ?? string.Empty);
            _functions.Add("YIELDMAT", (n, v, e, m) => ExcelFinancialFunction(n, v) ?? string.Empty);
            _functions.Add("YEARFRAC", (n, v, e, m) => ExcelFinancialFunction(n, v) ?? string.Empty);
            _functions.Add("INTRATE", (n, v, e, m) => ExcelFinancialFunction(n, v) ?? string.Empty);
            _functions.Add("RATE", (n, v, e, m) => ExcelFinancialFunction(n, v) ?? string.Empty);
            _functions.Add("RECEIVED", (n, v, e, m) => ExcelFinancialFunction(n, v) ?? string.Empty);
            _functions.Add("DISC", (n, v, e, m) => ExcelFinancialFunction(n, v) ?? string.Empty);
            _functions.Add("PRICEDISC", (n, v, e, m) => ExcelFinancialFunction(n, v) ?? string.Empty);
            _functions.Add("YIELDDISC", (n, v, e, m) => ExcelFinancialFunction(n, v) ?? string.Empty);
            _functions.Add("TBILLEQ", (n, v, e, m) => ExcelFinancialFunction(n, v) ?? string.Empty);
            _functions.Add("TBILLYIELD", (n, v, e, m) => ExcelFinancialFunction(n, v) ?? string.Empty);
            _functions.Add("TBILLPRICE", (n, v, e, m) => ExcelFinancialFunction(n, v) ?? string.Empty);
            _functions.Add("DOLLARDE", (n, v, e, m) => ExcelFinancialFunction(n, v) ?? string.Empty);
            _functions.Add("DOLLARFR", (n, v, e, m) => ExcelFinancialFunction(n, v) ?? string.Empty);
            _functions.Add("EFFECT", (n, v, e, m) => ExcelFinancialFunction(n, v) ?? string.Empty);
            _functions.Add("NOMINAL", (n, v, e, m) => ExcelFinancialFunction(n, v) ?? string.Empty);
            _functions.Add("DURATION", (n, v, e, m) => ExcelFinancialFunction(n, v) ?? string.Empty);
            _functions.Add("MDURATION", (n, v, e, m) => ExcelFinancialFunction(n, v) ?? string.Empty);

            /* Data Sets */
            _functions.Add("DSCOUNT", DSAggregateFn);
            // One method group serves all seven data-set names, so the only input that differs per
            // name is the XPathFuncExpr passed first. All seven names are also in the
            // inner-argument list at the top.
            _functions.Add("DSSUM", DSAggregateFn);
            _functions.Add("DSMAX", DSAggregateFn);
            _functions.Add("DSMIN", DSAggregateFn);
            _functions.Add("DSAVG", DSAggregateFn);
            _functions.Add("DSFIRST", DSAggregateFn);
            _functions.Add("DSLAST", DSAggregateFn);
        }
    }
}
