using System.Collections;

namespace NRosa.Core.Model.Condition
{
    /// <summary>
    /// A custom XPath function registered in EvaluationContext.GetFunctionHandlers(). Each
    /// prototype is a Type[] the arguments are converted to; when none fits, RawArgs decides
    /// whether Eval still gets the unconverted arguments.
    /// </summary>
    public interface IFunctionHandler
    {
        string GetName();
        IEnumerable GetPrototypes();
        bool RawArgs();
        object Eval(object[] args);
    }
}
