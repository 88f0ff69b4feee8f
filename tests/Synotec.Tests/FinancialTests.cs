/*
 * Checks the Financial formula functions against expected values to a stated number of decimals:
 * loan, annuity, depreciation and rate conversions in one test, discount securities and treasury
 * bills in the other.
 */
using Synotec.Common.FormulaFunctions;

namespace Synotec.Tests;

public class FinancialTests
{
    [Fact]
    public void LoanAndDepreciationFunctionsGiveTheSpreadsheetValues()
    {
        // A 10000 loan at 8% a year, repaid in 10 monthly payments at period end, costs about
        // 1037.03 a month, negative because it is paid out.
        Assert.Equal(-1037.03, Financial.Pmt(0.08 / 12, 10, 10000, 0, PaymentDue.EndOfPeriod), 2);
        Assert.Equal(2581.40, Financial.Fv(0.06 / 12, 10, -200, -500, PaymentDue.BeginningOfPeriod), 2);
        Assert.Equal(-59777.15, Financial.Pv(0.08 / 12, 240, 500, 0, PaymentDue.EndOfPeriod), 2);
        Assert.Equal(59.6738657, Financial.NPer(0.01, -100, -1000, 10000, PaymentDue.BeginningOfPeriod), 7);
        Assert.Equal(-66.67, Financial.IPmt(0.1 / 12, 1, 36, 8000, 0, PaymentDue.EndOfPeriod), 2);
        Assert.Equal(-292.45, Financial.IPmt(0.1, 3, 3, 8000, 0, PaymentDue.EndOfPeriod), 2);
        Assert.Equal(-75.62, Financial.PPmt(0.1 / 12, 1, 24, 2000, 0, PaymentDue.EndOfPeriod), 2);
        // The first value is discounted as well: -10000/1.1 + 3000/1.21 + 4200/1.331 + 6800/1.4641
        // ≈ 1188.44.
        Assert.Equal(1188.44, Financial.Npv(0.1, new[] { -10000.0, 3000, 4200, 6800 }), 2);
        // (30000 - 7500) / 10 = 2250 a year.
        Assert.Equal(2250, Financial.Sln(30000, 7500, 10), 6);
        Assert.Equal(4090.91, Financial.Syd(30000, 7500, 10, 1), 2);
        Assert.Equal(0.0535427, Financial.Effect(0.0525, 4), 7);
        Assert.Equal(0.05250032, Financial.Nominal(0.053543, 4), 8);
        // 1.02 with fraction 16 reads as 1 and 2/16, which is 1.125.
        Assert.Equal(1.125, Financial.DollarDe(1.02, 16), 9);
        Assert.Equal(1.02, Financial.DollarFr(1.125, 16), 9);
    }

    [Fact]
    public void DiscountSecuritiesAndTreasuryBillsGiveTheSpreadsheetValues()
    {
        // Settlement to maturity is 62 days, so the price is 100 × (1 - 0.09 × 62/360) = 98.45.
        var settlement = new DateTime(2008, 3, 31);
        var maturity = new DateTime(2008, 6, 1);
        Assert.Equal(98.45, Financial.TBillPrice(settlement, maturity, 0.09), 9);
        Assert.Equal(0.091417, Financial.TBillYield(settlement, maturity, 98.45), 6);
        Assert.Equal(0.094151, Financial.TBillEq(settlement, maturity, 0.0914), 6);

        Assert.Equal(0.052420213, Financial.Disc(new DateTime(2018, 1, 25), new DateTime(2018, 6, 15), 97.975, 100, DayCountBasis.ActualActual), 9);
        Assert.Equal(0.05768, Financial.IntRate(new DateTime(2008, 2, 15), new DateTime(2008, 5, 15), 1000000, 1014420, DayCountBasis.Actual360), 9);
        Assert.Equal(1014584.654, Financial.Received(new DateTime(2008, 2, 15), new DateTime(2008, 5, 15), 1000000, 0.0575, DayCountBasis.Actual360), 3);

        // The call must throw, with a message that names IRR.
        var e = Assert.Throws<NotSupportedException>(() => Financial.Irr(new[] { -100.0, 110 }));
        Assert.Contains("IRR", e.Message);
    }
}
