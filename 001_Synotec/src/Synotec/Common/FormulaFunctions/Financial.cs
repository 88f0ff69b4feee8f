// Stand-in for the spreadsheet finance functions of the ExcelFinancialFunctions library
// (Excel.FinancialFunctions.Financial), which no registry here serves. It lives in the app, not in
// stubs/Libraries, because its parameters are the app's own PaymentDue, Frequency and
// DayCountBasis (FormulaUtils.cs). The functions whose standard formula is short are computed;
// the others throw NotSupportedException naming the function, which the formula engine reports
// like any function error.

namespace Synotec.Common.FormulaFunctions
{
    /// <summary>
    /// Spreadsheet finance functions (PV, PMT, NPV, DISC, ...) with spreadsheet argument order and
    /// sign conventions: money paid out is negative.
    /// </summary>
    public static class Financial
    {
        /// <summary>
        /// Money paid out is negative, so a 100 deposit growing at 10% to 110 in one period is
        /// Pv(0.1, 1, 0, 110, end) = -110 / 1.1 = -100. The zero-rate branch exists because the
        /// annuity term divides by rate; with no interest the flows simply add up: Pv(0, 10, -100,
        /// 0) = 1000.
        /// </summary>
        public static double Pv(double rate, double nper, double pmt, double fv, PaymentDue typ)
        {
            if (rate == 0)
            {
                return -(fv + pmt * nper);
            }
            var growth = Math.Pow(1 + rate, nper);
            // Due(typ) is 1 for payments at the start of a period, so the factor (1 + rate) then
            // credits each payment with one extra period of interest.
            return -(fv + pmt * (1 + rate * Due(typ)) * (growth - 1) / rate) / growth;
        }

        /// <summary>
        /// Future value with the same signs as Pv. For example, Fv(0.1, 2, 0, -100, end) gives
        /// growth 1.21 and returns 121. With rate 0 it returns -(pv + pmt * nper), which avoids
        /// dividing by zero.
        /// </summary>
        public static double Fv(double rate, double nper, double pmt, double pv, PaymentDue typ)
        {
            if (rate == 0)
            {
                return -(pv + pmt * nper);
            }
            var growth = Math.Pow(1 + rate, nper);
            return -(pv * growth + pmt * (1 + rate * Due(typ)) * (growth - 1) / rate);
        }

        /// <summary>
        /// Payment that brings pv to fv over nper periods. For example, Pmt(0.1, 2, 100, 0, end) is
        /// -0.1 * 121 / 0.21 = -57.62. In the zero-rate branch an nper of 0 divides doubles by
        /// zero, so it yields an infinity or NaN, not an exception.
        /// </summary>
        public static double Pmt(double rate, double nper, double pv, double fv, PaymentDue typ)
        {
            if (rate == 0)
            {
                return -(pv + fv) / nper;
            }
            var growth = Math.Pow(1 + rate, nper);
            return -rate * (fv + pv * growth) / ((1 + rate * Due(typ)) * (growth - 1));
        }

        /// <summary>
        /// Inverse of Pmt by logarithms. For example, NPer(0.1, -57.62, 100, 0, end) gives -57.62 /
        /// -47.62 = 1.21, and log 1.21 / log 1.1 = 2. When the ratio is zero or negative, Math.Log
        /// gives -Infinity or NaN.
        /// </summary>
        public static double NPer(double rate, double pmt, double pv, double fv, PaymentDue typ)
        {
            if (rate == 0)
            {
                return -(pv + fv) / pmt;
            }
            var payment = pmt * (1 + rate * Due(typ));
            return Math.Log((payment - fv * rate) / (payment + pv * rate)) / Math.Log(1 + rate);
        }

        /// <summary>
        /// The interest part of payment number per (1-based).
        /// </summary>
        public static double IPmt(double rate, double per, double nper, double pv, double fv, PaymentDue typ)
        {
            // The level payment is computed once. Interest is then found from the balance that Fv
            // reports, which is the negated outstanding balance, so interest comes out negative
            // for a loan.
            var pmt = Pmt(rate, nper, pv, fv, typ);
            if (typ == PaymentDue.BeginningOfPeriod)
            {
                // Paid in advance: the first payment carries no interest.
                return per == 1 ? 0 : (Fv(rate, per - 2, pmt, pv, typ) - pmt) * rate;
            }
            // End-of-period payments: interest on the balance left after per - 1 payments. For
            // example, with pv 100 at 10%, period 1 gives Fv(...0 periods) = -100, times 0.1,
            // which is -10.
            return Fv(rate, per - 1, pmt, pv, typ) * rate;
        }

        public static double PPmt(double rate, double per, double nper, double pv, double fv, PaymentDue typ)
        {
            // The principal part is whatever of the payment is not interest. For example, period 1
            // of the 100 loan gives -57.62 - (-10) = -47.62.
            return Pmt(rate, nper, pv, fv, typ) - IPmt(rate, per, nper, pv, fv, typ);
        }

        /// <summary>
        /// Present value of cash flows at the end of periods 1, 2, ...
        /// </summary>
        public static double Npv(double rate, IEnumerable<double> values)
        {
            // The element index i starts at 0, so the first value is discounted one full period.
            // For example, rate 0.1 with values [110, 121] gives 100 + 100 = 200. An empty
            // sequence gives 0.
            return values.Select((value, i) => value / Math.Pow(1 + rate, i + 1)).Sum();
        }

        public static double Sln(double cost, double salvage, double life)
        {
            // Straight-line depreciation per period. For example, cost 1000, salvage 100 and life
            // 9 give 100.
            return (cost - salvage) / life;
        }

        public static double Syd(double cost, double salvage, double life, double per)
        {
            // Sum-of-years'-digits depreciation: life * (life + 1) / 2 is the digit sum, and the
            // remaining life counts down from life. For example, cost 1000, salvage 100 and life 3
            // give 450, 300 and 150 for periods 1 to 3, which together make 900.
            return (cost - salvage) * (life - per + 1) * 2 / (life * (life + 1));
        }

        public static double Effect(double nominalRate, double npery)
        {
            // Only whole compounding periods count, so an npery of 12.7 acts as 12. A nominal rate
            // of 0.12 then gives 1.01^12 - 1, about 0.1268.
            var periods = Math.Truncate(npery);
            return Math.Pow(1 + nominalRate / periods, periods) - 1;
        }

        public static double Nominal(double effectRate, double npery)
        {
            // Inverse of Effect with the same truncation of npery. For example, 0.1268 with 12
            // periods gives back about 0.12.
            var periods = Math.Truncate(npery);
            return periods * (Math.Pow(1 + effectRate, 1 / periods) - 1);
        }

        /// <summary>
        /// A price written as whole.numerator (e.g. 1.02 in sixteenths) as a decimal (1.125).
        /// </summary>
        public static double DollarDe(double fractionalDollar, double fraction)
        {
            var denominator = Denominator(fraction);
            var whole = Math.Truncate(fractionalDollar);
            // The decimal part is read as a numerator with as many digits as the denominator has.
            // For sixteenths the power of ten is 10^ceil(log10 16) = 100, so 1.02 gives 0.02 * 100
            // / 16 = 0.125. Truncate works toward zero, so -1.02 becomes -1.125.
            return whole + (fractionalDollar - whole) * Math.Pow(10, Math.Ceiling(Math.Log10(denominator))) / denominator;
        }

        /// <summary>
        /// A decimal price (1.125) written as whole.numerator in the given fraction (1.02 in sixteenths).
        /// </summary>
        public static double DollarFr(double decimalDollar, double fraction)
        {
            var denominator = Denominator(fraction);
            var whole = Math.Truncate(decimalDollar);
            // Inverse of DollarDe. For example, 1.125 in sixteenths gives 0.125 * 16 / 100 = 0.02,
            // so the result is 1.02.
            return whole + (decimalDollar - whole) * denominator / Math.Pow(10, Math.Ceiling(Math.Log10(denominator)));
        }

        /// <summary>
        /// Bond-equivalent yield of a Treasury bill bought at the given discount rate.
        /// </summary>
        public static double TBillEq(DateTime settlement, DateTime maturity, double discount)
        {
            // Only the date parts count, so times of day do not change the day count.
            var days = BillDays(settlement, maturity);
            if (days <= 182)
            {
                // For example, discount 0.05 over 90 days gives 18.25 / 355.5, about 0.0513.
                return 365 * discount / (360 - discount * days);
            }
            // Over half a year the bill is compared with a bond paying a coupon at the half year.
            var price = 100 * (1 - discount * days / 360);
            var t = days / 365.0;
            // Root of the quadratic that equates the bill's price with that half-year coupon bond;
            // t is the term in 365-day years.
            return (-2 * t + 2 * Math.Sqrt(t * t - (2 * t - 1) * (1 - 100 / price))) / (2 * t - 1);
        }

        /// <summary>
        /// Price per 100 face value of a Treasury bill.
        /// </summary>
        public static double TBillPrice(DateTime settlement, DateTime maturity, double discount)
        {
            // For example, discount 0.05 over 90 days gives 100 * (1 - 0.0125) = 98.75.
            return 100 * (1 - discount * BillDays(settlement, maturity) / 360);
        }

        public static double TBillYield(DateTime settlement, DateTime maturity, double pr)
        {
            // For example, pr 98.75 over 90 days gives 1.25 / 98.75 * 4, about 0.0506. Settlement
            // and maturity on the same day divide by zero.
            return (100 - pr) / pr * 360 / BillDays(settlement, maturity);
        }

        /// <summary>
        /// Discount rate of a security bought at pr that pays redemption at maturity.
        /// </summary>
        public static double Disc(DateTime settlement, DateTime maturity, double pr, double redemption, DayCountBasis basis)
        {
            // For example, pr 98, redemption 100 and a YearFrac of 0.5 give 0.02 / 0.5 = 0.04.
            return (redemption - pr) / redemption / YearFrac(settlement, maturity, basis);
        }

        /// <summary>
        /// Interest rate of a security bought for investment that pays redemption at maturity.
        /// </summary>
        public static double IntRate(DateTime settlement, DateTime maturity, double investment, double redemption, DayCountBasis basis)
        {
            // Same as Disc but measured against the price paid. For example, investment 98,
            // redemption 100 and 0.5 years give about 0.0408.
            return (redemption - investment) / investment / YearFrac(settlement, maturity, basis);
        }

        /// <summary>
        /// Amount paid at maturity for a security bought for investment at the given discount rate.
        /// </summary>
        public static double Received(DateTime settlement, DateTime maturity, double investment, double discount, DayCountBasis basis)
        {
            // For example, investment 98 at discount 0.04 for 0.5 years gives 98 / 0.98 = 100.
            return investment / (1 - discount * YearFrac(settlement, maturity, basis));
        }

        /// <summary>
        /// The years between two dates by the day-count basis, as the spreadsheet's YEARFRAC counts
        /// them (Disc, IntRate and Received measure time with it too).
        /// </summary>
        public static double YearFrac(DateTime startDate, DateTime endDate, DayCountBasis basis)
        {
            // The dates are put in order and their times dropped, so swapping the arguments gives
            // the same non-negative result.
            var start = startDate.Date <= endDate.Date ? startDate.Date : endDate.Date;
            var end = startDate.Date <= endDate.Date ? endDate.Date : startDate.Date;
            var days = (end - start).TotalDays;
            switch (basis)
            {
                case DayCountBasis.UsPsa30_360:
                    return Days360Us(start, end) / 360;
                case DayCountBasis.Europ30_360:
                    // European 30/360 turns a day 31 on either end into 30 and has no February
                    // rule. For example, 31 Jan to 28 Feb counts 30 + 28 - 30 = 28 days.
                    return (360.0 * (end.Year - start.Year) + 30 * (end.Month - start.Month) + Math.Min(end.Day, 30) - Math.Min(start.Day, 30)) / 360;
                case DayCountBasis.Actual360:
                    return days / 360;
                case DayCountBasis.Actual365:
                    return days / 365;
                case DayCountBasis.ActualActual:
                    return days / ActualYearLength(start, end);
                default:
                    // Reached only by a DayCountBasis value outside the named members, such as an
                    // integer cast to the enum.
                    throw new ArgumentOutOfRangeException(nameof(basis), basis, "Unknown day-count basis");
            }
        }

        /// <summary>
        /// Each function from here to MDuration ignores its arguments, so no argument checks run
        /// before the NotSupportedException is thrown.
        /// </summary>
        public static double CumIPmt(double rate, double nper, double pv, double startPeriod, double endPeriod, PaymentDue typ) => throw NotComputed(nameof(CumIPmt));

        public static double CumPrinc(double rate, double nper, double pv, double startPeriod, double endPeriod, PaymentDue typ) => throw NotComputed(nameof(CumPrinc));

        public static double ISPmt(double rate, double per, double nper, double pv) => throw NotComputed(nameof(ISPmt));

        public static double FvSchedule(double principal, IEnumerable<double> schedule) => throw NotComputed(nameof(FvSchedule));

        public static double Irr(IEnumerable<double> values) => throw NotComputed(nameof(Irr));

        public static double Irr(IEnumerable<double> values, double guess) => throw NotComputed(nameof(Irr));

        public static double Mirr(IEnumerable<double> values, double financeRate, double reinvestRate) => throw NotComputed(nameof(Mirr));

        public static double XIrr(IEnumerable<double> values, IEnumerable<DateTime> dates) => throw NotComputed(nameof(XIrr));

        public static double XIrr(IEnumerable<double> values, IEnumerable<DateTime> dates, double guess) => throw NotComputed(nameof(XIrr));

        public static double Rate(double nper, double pmt, double pv, double fv, PaymentDue typ) => throw NotComputed(nameof(Rate));

        public static double Rate(double nper, double pmt, double pv, double fv, PaymentDue typ, double guess) => throw NotComputed(nameof(Rate));

        public static double Db(double cost, double salvage, double life, double period) => throw NotComputed(nameof(Db));

        public static double Db(double cost, double salvage, double life, double period, double month) => throw NotComputed(nameof(Db));

        public static double Ddb(double cost, double salvage, double life, double period) => throw NotComputed(nameof(Ddb));

        public static double Ddb(double cost, double salvage, double life, double period, double factor) => throw NotComputed(nameof(Ddb));

        public static double Vdb(double cost, double salvage, double life, double startPeriod, double endPeriod) => throw NotComputed(nameof(Vdb));

        public static double Vdb(double cost, double salvage, double life, double startPeriod, double endPeriod, double factor) => throw NotComputed(nameof(Vdb));

        public static double AmorLinc(double cost, DateTime datePurchased, DateTime firstPeriod, double salvage, double period, double rate, DayCountBasis basis) => throw NotComputed(nameof(AmorLinc));

        public static double AmorDegrc(double cost, DateTime datePurchased, DateTime firstPeriod, double salvage, double period, double rate, DayCountBasis basis, bool excelCompliant) => throw NotComputed(nameof(AmorDegrc));

        public static double CoupDays(DateTime settlement, DateTime maturity, Frequency frequency, DayCountBasis basis) => throw NotComputed(nameof(CoupDays));

        public static double CoupDaysBS(DateTime settlement, DateTime maturity, Frequency frequency, DayCountBasis basis) => throw NotComputed(nameof(CoupDaysBS));

        public static double CoupDaysNC(DateTime settlement, DateTime maturity, Frequency frequency, DayCountBasis basis) => throw NotComputed(nameof(CoupDaysNC));

        public static double CoupNum(DateTime settlement, DateTime maturity, Frequency frequency, DayCountBasis basis) => throw NotComputed(nameof(CoupNum));

        public static DateTime CoupPCD(DateTime settlement, DateTime maturity, Frequency frequency, DayCountBasis basis) => throw NotComputed(nameof(CoupPCD));

        public static DateTime CoupNCD(DateTime settlement, DateTime maturity, Frequency frequency, DayCountBasis basis) => throw NotComputed(nameof(CoupNCD));

        public static double AccrIntM(DateTime issue, DateTime settlement, double rate, double par, DayCountBasis basis) => throw NotComputed(nameof(AccrIntM));

        public static double AccrInt(DateTime issue, DateTime firstInterestDate, DateTime settlement, double rate, double par, Frequency frequency, DayCountBasis basis) => throw NotComputed(nameof(AccrInt));

        public static double Price(DateTime settlement, DateTime maturity, double rate, double yld, double redemption, Frequency frequency, DayCountBasis basis) => throw NotComputed(nameof(Price));

        public static double PriceMat(DateTime settlement, DateTime maturity, DateTime issue, double rate, double yld, DayCountBasis basis) => throw NotComputed(nameof(PriceMat));

        public static double YieldMat(DateTime settlement, DateTime maturity, DateTime issue, double rate, double pr, DayCountBasis basis) => throw NotComputed(nameof(YieldMat));

        public static double PriceDisc(DateTime settlement, DateTime maturity, double discount, double redemption, DayCountBasis basis) => throw NotComputed(nameof(PriceDisc));

        public static double YieldDisc(DateTime settlement, DateTime maturity, double pr, double redemption, DayCountBasis basis) => throw NotComputed(nameof(YieldDisc));

        public static double Duration(DateTime settlement, DateTime maturity, double coupon, double yld, Frequency frequency, DayCountBasis basis) => throw NotComputed(nameof(Duration));

        public static double MDuration(DateTime settlement, DateTime maturity, double coupon, double yld, Frequency frequency, DayCountBasis basis) => throw NotComputed(nameof(MDuration));

        private static NotSupportedException NotComputed(string function)
        {
            // The name is upper-cased, so overloads share one message; both XIrr overloads report
            // XIRR.
            return new NotSupportedException($"The finance function {function.ToUpperInvariant()} is not available in this build.");
        }

        private static int Due(PaymentDue typ)
        {
            // This 0 or 1 multiplies rate in the (1 + rate * Due) factor that Pv, Fv, Pmt and NPer
            // use.
            return typ == PaymentDue.BeginningOfPeriod ? 1 : 0;
        }

        private static double Denominator(double fraction)
        {
            // Fractional denominators are truncated, so 16.9 acts as 16. Anything below 1, such as
            // 0.5, truncates to 0 and is rejected.
            var denominator = Math.Truncate(fraction);
            if (denominator < 1)
            {
                throw new ArgumentOutOfRangeException(nameof(fraction), fraction, "The fraction must be 1 or more");
            }
            return denominator;
        }

        private static double BillDays(DateTime settlement, DateTime maturity)
        {
            // Unlike YearFrac, the dates are not reordered, so a maturity before settlement gives
            // a negative day count.
            return (maturity.Date - settlement.Date).TotalDays;
        }

        /// <summary>
        /// US (NASD) 30/360 days, with the spreadsheet's end-of-February rules.
        /// </summary>
        private static double Days360Us(DateTime start, DateTime end)
        {
            int startDay = start.Day, endDay = end.Day;
            var startIsFebEnd = start.Month == 2 && start.Day == DateTime.DaysInMonth(start.Year, 2);
            var endIsFebEnd = end.Month == 2 && end.Day == DateTime.DaysInMonth(end.Year, 2);
            // The branches form an else-if chain, and its order matters: a start day of 31 alone
            // becomes 30, while an end day of 31 becomes 30 only when both days are 31 or the
            // start is already 30.
            if (startDay == 31 && endDay == 31)
            {
                startDay = 30;
                endDay = 30;
            }
            else if (startDay == 31)
            {
                startDay = 30;
            }
            else if (startDay == 30 && endDay == 31)
            {
                endDay = 30;
            }
            else if (startIsFebEnd && endIsFebEnd)
            {
                startDay = 30;
                endDay = 30;
            }
            else if (startIsFebEnd)
            {
                startDay = 30;
            }
            return 360.0 * (end.Year - start.Year) + 30 * (end.Month - start.Month) + endDay - startDay;
        }

        /// <summary>
        /// Year length for actual/actual: 365 or 366 within a year (366 when a 29 February falls in
        /// the span), else the average length of the calendar years spanned.
        /// </summary>
        private static double ActualYearLength(DateTime start, DateTime end)
        {
            // A span of up to one year either stays in one calendar year or ends in the next year
            // on or before the start's month and day. So 1 Mar 2023 to 1 Mar 2024 counts as within
            // a year.
            var withinAYear = start.Year == end.Year
                || (end.Year == start.Year + 1 && (start.Month > end.Month || (start.Month == end.Month && start.Day >= end.Day)));
            if (!withinAYear)
            {
                // Days from 1 January of the first year to 1 January after the last year. For
                // example, 2023 to 2025 gives 1096 days over 3 years, about 365.33.
                var yearsDays = (new DateTime(end.Year + 1, 1, 1) - new DateTime(start.Year, 1, 1)).TotalDays;
                return yearsDays / (end.Year - start.Year + 1);
            }
            // Within a single leap year the result is 366 whether or not the span includes 29
            // February. For example, 1 Mar 2024 to 1 Dec 2024 gives 366.
            if (start.Year == end.Year && DateTime.IsLeapYear(start.Year))
            {
                return 366;
            }
            for (var year = start.Year; year <= end.Year; year++)
            {
                // The leap-year test comes first, so the 29 February date is only built in years
                // that have one; building it in any other year would throw.
                if (DateTime.IsLeapYear(year) && start <= new DateTime(year, 2, 29) && new DateTime(year, 2, 29) <= end)
                {
                    return 366;
                }
            }
            // No 29 February lies in the span, so the ordinary 365-day year applies.
            return 365;
        }
    }
}
