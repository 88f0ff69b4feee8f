/*
 * Splits a bound property name into the element it refers to and the kind of binding it targets,
 * based on a fixed suffix such as "_Text" or "_Visible". The first suffix that matches wins, and a
 * name with none of the suffixes yields None with a null element name.
 */
using System;

namespace Synotec.Mobile.Utils
{
	public enum BindTarget
	{
		None,
		Text,
		Date,
		Time,
		Caption,
		Hint,
		Enabled,
		Command,
		Valid,
		Visible,
		ImagePath,
	}

	public static class BindingUtils
	{
		/// <summary>
		/// The suffixes are tested in order, and none is a tail of another, so at most one can
		/// match. Replace removes every occurrence of the suffix, not only the trailing one:
		/// "A_Text_Text" gives element "A". A null propertyName throws at the first EndsWith.
		/// </summary>
		public static BindTarget ParseTarget(string propertyName, out string requiredElementName)
		{
			if (propertyName.EndsWith("_Text"))
			{
				requiredElementName = propertyName.Replace("_Text", string.Empty);
				return BindTarget.Text;
			}
			if (propertyName.EndsWith("_Date"))
			{
				requiredElementName = propertyName.Replace("_Date", string.Empty);
				return BindTarget.Date;
			}
			if (propertyName.EndsWith("_Time"))
			{
				requiredElementName = propertyName.Replace("_Time", string.Empty);
				return BindTarget.Time;
			}
			if (propertyName.EndsWith("_Caption"))
			{
				requiredElementName = propertyName.Replace("_Caption", string.Empty);
				return BindTarget.Caption;
			}
			if (propertyName.EndsWith("_Hint"))
			{
				requiredElementName = propertyName.Replace("_Hint", string.Empty);
				return BindTarget.Hint;
			}
			if (propertyName.EndsWith("_Enabled"))
			{
				requiredElementName = propertyName.Replace("_Enabled", string.Empty);
				return BindTarget.Enabled;
			}
			if (propertyName.EndsWith("_Command"))
			{
				requiredElementName = propertyName.Replace("_Command", string.Empty);
				return BindTarget.Command;
			}
			if (propertyName.EndsWith("_Visible"))
			{
				requiredElementName = propertyName.Replace("_Visible", string.Empty);
				return BindTarget.Visible;
			}
			if (propertyName.EndsWith("_Valid"))
			{
				requiredElementName = propertyName.Replace("_Valid", string.Empty);
				return BindTarget.Valid;
			}
			if (propertyName.EndsWith("_ImagePath"))
			{
				requiredElementName = propertyName.Replace("_ImagePath", string.Empty);
				return BindTarget.ImagePath;
			}

			// Callers must check for None before using the element name, because it is null here.
			requiredElementName = null;
			return BindTarget.None;
		}
	}
}
