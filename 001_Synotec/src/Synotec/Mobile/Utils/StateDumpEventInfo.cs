/*
 * A property bag for a state dump: a user-only flag, a file name and a user folder name.
 */
using ServiceStack;

namespace Synotec.Mobile.Utils
{
	public class StateDumpEventInfo
	{
		public bool UserOnly { get; set; }
		public string FileName { get; set; }
		public string UserFolderName { get; set; }
	}
}
