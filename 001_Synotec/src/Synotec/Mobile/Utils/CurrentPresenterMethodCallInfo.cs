/*
 * Records a method name with each argument wrapped alongside its runtime type; a null argument is
 * recorded as type object.
 */
using System.Linq;
using Synotec.Mobile.Models;
using ServiceStack.Text;

namespace Synotec.Mobile.Utils
{
	public class CurrentPresenterMethodCallInfo
	{
		public string MethodName { get; set; }
		public ObjectInfo[] Parameters { get; set; }

		public CurrentPresenterMethodCallInfo(string methodName, params object[] parameters)
		{
			MethodName = methodName;

			// Without arguments, Parameters stays null rather than becoming an empty array.
			if (parameters == null || parameters.Length == 0)
				return;
			Parameters = parameters.Select(p => (p == null) ? new ObjectInfo(typeof(object), null) : new ObjectInfo(p.GetType(), p)).ToArray();
		}
	}
}
