/*
 * Runs an XPath condition as a triggerable that never cascades. Each evaluation is cast to bool,
 * and the supplied action runs only on the first result or when the result differs from the last
 * one stored.
 */
using System;
using NRosa.Core.Model;
using NRosa.Core.Model.Condition;
using NRosa.Core.Model.Instance;
using NRosa.Xpath;

namespace Synotec.Mobile.Presenters
{
	internal class ExternalCondition : Triggerable
	{
		private bool? Result { get; set; }
		private Action Action { get; set; }
		
		
		public ExternalCondition(XPathConditional expr, TreeReference contextRef, Action action)
			: base(expr, contextRef)
		{
			Action = action;
		}

		public override bool CanCascade()
		{
			return false;
		}

		protected internal override object Eval(FormInstance instance, EvaluationContext evalContext)
		{
			return expr.Eval(instance, evalContext);
		}

		protected internal override void Apply(TreeReference refvar, object result, FormInstance instance, FormDef f)
		{
			var boolResult = (bool)result;
			
			// Result starts null, so the first evaluation always fires the action. For example,
			// results true, true, false run it twice.
			if (Result != null && Result.Value == boolResult)
			{
				return;
			}

			Result = boolResult;
			Action?.Invoke();
		}

		public override void Apply(FormInstance instance, EvaluationContext evalContext, FormDef f)
		{
			// The target reference is passed as null because the bool-only Apply never reads it.
			Apply(null, Eval(instance, evalContext), instance, f);
		}

		public override bool Equals(object o)
		{
			return o is ExternalCondition && base.Equals(o);
		}
	}
}
