/*
 * Presents an NFC question whose answer is the text read from a tag. Both the read button and the
 * write button (the second hidden on iOS) set IsWaitingForData and the busy indicator, then
 * register captured, cancelled and timed-out callbacks on VirtualUI.D before starting the device
 * operation. The write path first evaluates the formulaValue attribute to get the text to write.
 * HandleNFCCaptured turns the returned records into _answerText, saves it, and triggers the
 * question's first interaction. _isWriting tells that handler whether an empty result means a
 * successful write. Behaviour is configured through the element attributes mimeType, recordKey,
 * formulaValue and lockOnWrite.
 */
using Synotec.Common;
using Synotec.Mobile.Abstraction;
using Synotec.Mobile.Presenters.FormWidgets;
using Synotec.Mobile.UI;
using NRosa.Core.Model.Condition;
using NRosa.Core.Model.Data;
using NRosa.Form.Api;
using ServiceStack;
using System;
using System.Collections.Generic;
using System.Linq;
using Synotec.Common.Utils;
using NRosa.Core.Model;

namespace Synotec.Mobile.Presenters.FormWidgets
{
	public class NFCWidgetPR : BinaryWidgetPR<NFCVWidget>
	{
		/// <summary>
		/// Delay passed to HandleInteraction when the first interaction runs after a successful
		/// read.
		/// </summary>
		const int ON_READ_INTERACTION_DELAY_MS = 1250;

		/// <summary>
		/// Passed to ReadNFC and WriteNFC, and inserted into the timeout alert through
		/// string.Format.
		/// </summary>
		const int NFCTimeoutSeconds = 10; // 10 seconds timeout for all NFC operations

		/// <summary>
		/// A null or empty value means no answer, and GetAnswer then returns null.
		/// </summary>
		private string _answerText;
		/// <summary>
		/// True from the start of WriteTagTapped until the capture, timeout, cancel or
		/// setup-failure path resets it.
		/// </summary>
		private bool _isWriting = false;

		public NFCWidgetPR(FormEntryPrompt model, FormPR parent)
			: base(model, parent)
		{
			_answerText = Model.AnswerText;
			IsWaitingForData = false;

		}

		protected override void InitialiseView()
		{
			base.InitialiseView();

			VView.ReadTagBtn.Set(size: ButtonSize, visibleFn: _ => !Model.IsReadOnly, enabledFn: _ => !Model.IsReadOnly, tapped: ReadTagTapped);

			// The write button needs a non-iOS device, a question that is not read-only, and a
			// non-empty formulaValue attribute.
			VView.WriteTagBtn.Set(size: ButtonSize, visibleFn: _ => VirtualUI.D.OS != DeviceOS.IOS && !Model.IsReadOnly && !string.IsNullOrEmpty(FormulaValue), enabledFn: _ => !Model.IsReadOnly, tapped: WriteTagTapped);

			VView.Result.Set(textFn: _ => _answerText, visibleFn: _ => !string.IsNullOrEmpty(_answerText));
		}

		public string MimeType
		{
			get
			{
				if (Model.FormElement.Attributes.ContainsKey("mimeType"))
					return Model.FormElement.Attributes["mimeType"];
				else
					return string.Empty;
			}
		}

		public string RecordKey
		{
			get
			{
				if (Model.FormElement.Attributes.ContainsKey("recordKey"))
				{
					var value = Model.FormElement.GetAttributeValue("recordKey");
					// An empty value or "All" (case-insensitive) yields an empty key, which
					// HandleNFCCaptured treats as "use every record".
					if (value.IsNullOrEmpty() || value.FastEqualsIgnoreCase("All", false))
						return string.Empty;
					else
						return value;
				}
				else
					return string.Empty;
			}
		}

		public string FormulaValue
		{
			get
			{
				if (Model.FormElement.Attributes.ContainsKey("formulaValue"))
					return Model.FormElement.Attributes["formulaValue"];
				else
					return string.Empty;
			}
		}

		public bool LockOnWrite
		{
			get
			{
				// A missing or unparsable attribute yields false.
				var ret = false;
				if (Model.FormElement.Attributes.ContainsKey("lockOnWrite"))
					bool.TryParse(Model.FormElement.Attributes["lockOnWrite"], out ret);
				return ret;
			}
		}

		public virtual string Answer_Hint
		{
			get
			{
				if (Model.IsReadOnly)
					return string.Empty;
				else if (!string.IsNullOrEmpty(Model.PlaceholderText))
					return Model.PlaceholderText;
				return string.Empty;
			}
		}

		public void ReadTagTapped()
		{
			try
			{
				IsWaitingForData = true;
				Parent.SetBusy(true, VirtualUI.T.AccessingNFC);

				// The NFC-not-enabled handler is registered only for reads.
				VirtualUI.D.NFCNotEnabled = HandleNFCNotEnabled;

				VirtualUI.D.SetNFCCaptured(HandleNFCCaptured);
				VirtualUI.D.SetNFCCancelled(() => HandleNFCCancelled());
				VirtualUI.D.SetNFCTimedOut(() => HandleNFCTimeout());

				// HandleNFCTimeout is registered as the timed-out callback and also passed
				// directly with the timeout.
				VirtualUI.D.ReadNFC(Parent.Context, MimeType, HandleNFCTimeout, NFCTimeoutSeconds);

			}
			catch (Exception)
			{
				IsWaitingForData = false;
				Parent.SetBusy(false);
				Parent.ShowAlert(VirtualUI.T.NFCError);
			}
		}

		private void HandleNFCNotEnabled()
		{
			Parent.SetBusy(false, "");
			Parent.Page.Dialog.Title = VirtualUI.T.ErrorOccurred;
			Parent.Page.Dialog.Message = VirtualUI.T.NFCError;
			Parent.Page.Dialog.Option1 = VirtualUI.T.Cancel;
			Parent.Page.Dialog.Option2 = VirtualUI.T.WirelessSettings;
			Parent.Page.Dialog.Option3 = null;
			Parent.Page.Dialog.OptionSelected = (option) =>
			{
				if (option == 1)
					AppConfig.Navigation.Navigate(NavigateRequest.To(AppView.ExtWirelessSettings));
			};
			Parent.Page.Dialog.Show();
			IsWaitingForData = false;
			VirtualUI.D.ClearNFCCaptured();
			VirtualUI.D.NFCNotEnabled = null;
		}

		private void HandleNFCCaptured(Dictionary<string, string> nfcRecords, bool errorOverride)
		{
			// With no parent, the handler returns before clearing any waiting or callback state.
			if (Parent == null)
				return;

			IsWaitingForData = false;
			VirtualUI.D.ClearNFCCaptured();
			VirtualUI.D.NFCNotEnabled = null;

			// Empty records after a write count as success. errorOverride always produces the
			// error alert.
			if (errorOverride || nfcRecords == null || nfcRecords.Count == 0)
			{
				if (_isWriting && !errorOverride)
					Parent.ShowInfoMessage(VirtualUI.T.NFCWriteSuccess, 3000);
				else
					Parent.ShowAlert(VirtualUI.T.NFCError);
			}
			else
			{
				// A record keyed "Error" is shown to the user as the alert text.
				if (nfcRecords.ContainsKey("Error"))
				{
					Parent.ShowAlert(nfcRecords["Error"]);
				}
				else
				{

					// A single record is used directly whatever RecordKey is. With several
					// records, a set RecordKey selects one record, and a missing one gives an
					// empty answer.
					if (nfcRecords.Count == 1)
					{
						_answerText = nfcRecords.First().Value;
					}
					else
					{
						if (RecordKey.HasValue())
						{
							_answerText = nfcRecords.ContainsKey(RecordKey) ? nfcRecords[RecordKey] : string.Empty;
						}
						else
						{
							_answerText = string.Empty;
							foreach(var record in nfcRecords)
							{
								// For records {a:1, b:2} this builds "\na: 1\nb: 2", and
								// Substring(1) removes the leading newline.
								_answerText += $"\n{record.Key}: {record.Value}";
							}

							_answerText = _answerText.Substring(1);
						}
					}

					// Saves even when a missing RecordKey produced an empty string, which
					// GetAnswer turns into a null answer.
					HandleAnswerChangedOnBgWorker();

					// find the first interaction
					var interaction = Model.Interactions?.FirstOrDefault();
					if (interaction != null)
					{
						Parent.HandleInteraction(interaction, Model.FormIndex, saveInteractionResult: null, delayMilliseconds: ON_READ_INTERACTION_DELAY_MS);
					}
				}
			}

			// Reached by every branch, so the write flag and busy indicator are cleared after any
			// capture result.
			_isWriting = false;
			Parent.SetBusy(false, "");
		}

		public void WriteTagTapped()
		{
			var formula = string.Empty;

			try
			{
				// If evaluation fails, the method returns before any waiting, busy or write state
				// is set.
				formula = Model.EvalFormula(FormulaValue);
			}
			catch
			{
				Parent.ShowAlert(VirtualUI.T.FormulaError);
				return;
			}

			try
			{
				IsWaitingForData = true;
				Parent.SetBusy(true, VirtualUI.T.AccessingNFC);

				_isWriting = true;

				VirtualUI.D.SetNFCCaptured(HandleNFCCaptured);
				VirtualUI.D.SetNFCCancelled(() => HandleNFCCancelled());
				VirtualUI.D.SetNFCTimedOut(() => HandleNFCTimeout());

				VirtualUI.D.WriteNFC(Parent.Context, MimeType, formula, LockOnWrite, HandleNFCTimeout, NFCTimeoutSeconds);

			}
			catch (Exception)
			{
				IsWaitingForData = false;
				Parent.SetBusy(false, "");
				_isWriting = false;
				Parent.ShowAlert(VirtualUI.T.NFCError);
			}
		}

		public override void ClearAnswer()
		{
			// Clears the text before the base clear, so GetAnswer returns null afterwards.
			_answerText = null;
			base.ClearAnswer();
		}

		public override IAnswerData GetAnswer()
		{
			if (!string.IsNullOrEmpty(_answerText))
				return new StringData(_answerText);
			return null;
		}

		private void HandleNFCTimeout()
		{
			IsWaitingForData = false;
			VirtualUI.D.ClearNFCCaptured();
			VirtualUI.D.NFCNotEnabled = null;
			_isWriting = false;
			Parent.ShowAlert(string.Format(VirtualUI.T.NFCTimeout, NFCTimeoutSeconds));
			Parent.SetBusy(false, "");
		}

		private void HandleNFCCancelled()
		{
			IsWaitingForData = false;
			// Clears the captured, timed-out and cancelled callbacks through AppConfig.DeviceInfo;
			// the timeout path clears the captured and not-enabled handlers instead.
			AppConfig.DeviceInfo.ClearNFCCaptured();
			AppConfig.DeviceInfo.ClearNFCTimedOut();
			AppConfig.DeviceInfo.ClearNFCCancelled();
			_isWriting = false;
			Parent.SetBusy(false, "");
		}
	}
}
