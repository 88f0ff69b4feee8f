/*
 * Supplies formula evaluation with values from the app's current provider, user and form entry.
 * The constructor fills two stores from AppConfig. One is EvalCtxt.BuiltInValues, which holds
 * string snapshots taken at that moment. The other is BuiltIns, which holds delegates that read
 * their object only when a formula asks for the value. InitContext must then be called with a
 * FormEntry: it sets the entry that FormAnswers and the entry and form built-ins read, so those
 * stay unusable until it runs.
 */
using NRosa.Core.Model.Condition;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using Synotec.Common;
using Synotec.Common.Utils;
using Synotec.Common.ServiceModel.Mobile;
using Synotec.Mobile.Models;
using System;
using System.Collections.Generic;

namespace Synotec.Mobile
{
	public class FormulaHelper : FormulaHelperBase<FormAnswer>
	{
		public FormulaHelper()
		{
			// The context is created first because both init steps below write into its
			// BuiltInValues dictionary.
			EvalCtxt = new EvaluationContext(true);
			InitProviderContext();
			InitUserContext();
		}

		/// <summary>
		/// Re-read on every access from the current entry, so this throws a NullReferenceException
		/// if used before InitContext has set Entry.
		/// </summary>
		protected override List<FormAnswer> FormAnswers => Entry.Answers;

		protected override IDateTimeFormatter DateTimeFormatter { get; } = new ProviderDateTimeFormatter();

		public FormulaHelper InitContext(FormEntry entry)
		{
			Entry = entry;
			EvalCtxt.BuiltInValues["FILEURLROOT"] = "file://" + entry.DataDirectory + "/";
			// These lambdas read the Entry property each time they run, so they return values from
			// whichever entry is set when the formula is evaluated. The "N" format gives 32 hex
			// digits with no hyphens, while the FULL variants use the default hyphenated form.
			BuiltIns.Add(FormEntryBuiltIn.ENTRYGUID.ToString(), () => { return Entry.Id.ToString("N"); });
			BuiltIns.Add(FormEntryBuiltIn.ENTRYGUIDFULL.ToString(), () => { return Entry.Id.ToString(); });
			BuiltIns.Add(FormEntryBuiltIn.COMPLETELAT.ToString(), () => { return Entry.Latitude; });
			BuiltIns.Add(FormEntryBuiltIn.COMPLETELON.ToString(), () => { return Entry.Longitude; });
			BuiltIns.Add(FormEntryBuiltIn.COMPLETEMAP.ToString(), () => { return $"{Entry.Latitude} {Entry.Longitude}"; });
			BuiltIns.Add(FormEntryBuiltIn.COMPLETETIME.ToString(), () => { return Entry.CompleteTime; });
			BuiltIns.Add(FormEntryBuiltIn.COMPLETETIMEUTC.ToString(), () => { return Entry.CompleteTime; });
			BuiltIns.Add(FormEntryBuiltIn.STARTTIME.ToString(), () => { return Entry.StartTime; });
			BuiltIns.Add(FormEntryBuiltIn.STARTTIMEUTC.ToString(), () => { return Entry.StartTime; });

			BuiltIns.Add(FormScreenBuiltIn.FORMGUID.ToString(), () => { return Entry.FormId.ToString("N"); });
			BuiltIns.Add(FormScreenBuiltIn.FORMGUIDFULL.ToString(), () => { return Entry.FormId.ToString(); });

			return this;
		}

		FormEntry Entry { get; set; }

		void InitProviderContext()
		{
			var provider = AppConfig.Provider;
			EvalCtxt.BuiltInValues["orgname"] = provider.Name;
			EvalCtxt.BuiltInValues["orgid"] = provider.Id.ToString();
			// Metadata keys are lower-cased and prefixed, so a key "Region" becomes
			// "orgmeta-region". Keys that differ only by case overwrite each other, and the last
			// one wins.
			if (provider.MetaData != null)
				foreach (var md in provider.MetaData)
					EvalCtxt.BuiltInValues["orgmeta-" + md.Key.ToLower()] = md.Val;

			// The lambdas capture the provider object fetched above, not AppConfig.Provider, so
			// later reassignment of AppConfig.Provider is not seen here.
			BuiltIns.Add(ProviderBuiltIn.ORGNAME.ToString(), () => { return provider.Name; });
			BuiltIns.Add(ProviderBuiltIn.ORGID.ToString(), () => { return provider.Id; });
			// A letterhead takes priority over a logo. When the provider has neither,
			// ORGLETTERHEAD is not registered at all.
			if (provider.HasLetterhead)
				BuiltIns.Add(ProviderBuiltIn.ORGLETTERHEAD.ToString(), () => { return "file://" + provider.LetterheadPath; });
			else if (provider.HasLogo)
				BuiltIns.Add(ProviderBuiltIn.ORGLETTERHEAD.ToString(), () => { return "file://" + provider.LogoPath; });
		}

		void InitUserContext()
		{
			var user = AppConfig.User;
			EvalCtxt.BuiltInValues["userexternalid"] = user.UserExternalIdPlain;
			EvalCtxt.BuiltInValues["useremail"] = user.EmailAddress;
			EvalCtxt.BuiltInValues["userfirstname"] = user.FirstName;
			EvalCtxt.BuiltInValues["userlastname"] = user.LastName;
			// The device id is stored in "N" format, which matches the DEVICEID delegate below.
			EvalCtxt.BuiltInValues["deviceid"] = user.DeviceIdPlain.ToString("N");
			EvalCtxt.BuiltInValues["userid"] = user.Id.ToString();

			BuiltIns.Add(UserBuiltIn.USERFIRSTNAME.ToString(), () => { return user.FirstName; });
			BuiltIns.Add(UserBuiltIn.USERLASTNAME.ToString(), () => { return user.LastName; });
			BuiltIns.Add(UserBuiltIn.USEREMAIL.ToString(), () => { return user.EmailAddress; });
			BuiltIns.Add(UserBuiltIn.USEREXTERNALID.ToString(), () => { return user.UserExternalIdPlain; });
			BuiltIns.Add(UserBuiltIn.DEVICEID.ToString(), () => { return user.DeviceIdPlain.ToString("N"); });
			BuiltIns.Add(UserBuiltIn.USERID.ToString(), () => { return user.Id.ToString(); });
			// User metadata follows the same lower-case, "usermeta-" prefixed, last-wins rule as
			// the provider metadata.
			if (user.MetaData != null)
				foreach (var md in user.MetaData)
					EvalCtxt.BuiltInValues["usermeta-" + md.Key.ToLower()] = md.Val;
		}
	}

	/// <summary>
	/// Form answer type used by FormulaHelper; it adds the question text and the unprocessed answer
	/// value to the base answer.
	/// </summary>
	public class FormAnswer : FormAnswerBase<FormAnswer>
    {
		public string QuestionText { get; set; }
		public string RawValue { get; set; }
	}
}
