/*
 * Describes one of two calls, Init with a name or Set with a type and value. The constructor is
 * private, so only the two factories create instances. Every slot is wrapped in an ObjectInfo,
 * including slots the call does not use.
 */
using ServiceStack;
using ServiceStack.Text;

namespace Synotec.Mobile.Utils
{
	public class HotDataCallInfo
	{
		public enum HotDataCall
		{
			Init,
			Set,
		}

		public HotDataCall Call { get; set; }
		public ObjectInfo HotDataType { get; set; }
		public ObjectInfo ForName { get; set; }
		public ObjectInfo Value { get; set; }

		public static HotDataCallInfo Init(string forName)
		{
			return new HotDataCallInfo(HotDataCall.Init, forName: forName);
		}
		public static HotDataCallInfo Set(NRosa.Core.Model.Condition.HotDataType type, object value)
		{
			return new HotDataCallInfo(HotDataCall.Set, type, null, value);
		}


		private HotDataCallInfo(HotDataCall call, NRosa.Core.Model.Condition.HotDataType? type = null, string forName = null, object value = null)
		{
			Call = call;
			// The enum's type is recorded even when type is null, as it is for Init.
			HotDataType = new ObjectInfo(typeof(NRosa.Core.Model.Condition.HotDataType), type);
			ForName = new ObjectInfo(typeof(string), forName);
			// A value is recorded under its runtime type; a null value is recorded as type object.
			Value = (value == null) ? new ObjectInfo(typeof(object), null) : new ObjectInfo(value.GetType(), value);
		}

	}
}
