/*
 * Option codes for financial formula functions. Explicit values keep each number fixed regardless
 * of declaration order.
 */
namespace Synotec.Common.FormulaFunctions
{
    public enum PaymentDue
    {
        EndOfPeriod = 0,
        BeginningOfPeriod = 1
    }

    public enum AccrIntCalcMethod
    {
        FromFirstToSettlement = 0,
        FromIssueToSettlement = 1,
    }

    public enum Frequency
    {
	    Annual = 1,
	    SemiAnnual = 2,
	    Quarterly = 4
	}
    /// <summary>
    /// Values run opposite to declaration order, so default(VdbSwitch) is SwitchToStraightLine,
    /// which is 0.
    /// </summary>
    public enum VdbSwitch
    {
	    DontSwitchToStraightLine = 1,
	    SwitchToStraightLine = 0
    }
    public enum DayCountBasis
    {
        UsPsa30_360 = 0,
        ActualActual = 1,
        Actual360 = 2,
        Actual365 = 3,
        Europ30_360 = 4
    }
}
