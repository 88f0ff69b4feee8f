/*
 * Takes a barcode answer either from an external scanner typed into a text box or through the
 * binary-widget flow, and keeps it as plain text. The view is set up from question attributes: a
 * comma list of barcode formats and an optional minimum length. These go into a BarcodeConfig. For
 * external scanners, each text change reschedules a delayed refresh of the save button. Saving or
 * completing the text box runs HandleBarCodeResult. That plays a beep, stores the code, saves the
 * screen and may trigger the question's first interaction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NRosa.Core.Model;
using NRosa.Core.Model.Data;
using NRosa.Form.Api;
using Synotec.Common.ServiceModel.Screens;
using Synotec.Common.Utils;
using Synotec.Mobile.Abstraction;
using Synotec.Mobile.Pages.FormWidgets;
using ServiceStack;
using ZXing;
using Synotec.Mobile.UI;

namespace Synotec.Mobile.Presenters.FormWidgets
{
    /// <summary>
    /// Holds the formats a scan may match and, for ITF only, the even lengths allowed. A null or
    /// empty format list falls back to the default set, and AllowedLengths stays null.
    /// </summary>
    public class BarcodeConfig
	{
		public List<BarcodeFormat> SupportedFormats { get; set; }
		public int[] AllowedLengths { get; set; }

		public BarcodeConfig(List<BarcodeFormat> supportedFormats, int? minLength)
		{
			if (supportedFormats != null && supportedFormats.Count > 0)
			{
				SupportedFormats = supportedFormats;

				AllowedLengths = null;
				// Length limits apply only when ITF is among the formats. With a minimum of 7 the
				// allowed lengths are 8, 10, 12 and 14. With a minimum of 15 no length qualifies,
				// so AllowedLengths stays null.
				if (minLength.HasValue && supportedFormats.Contains(BarcodeFormat.ITF))
				{
					var qualifyingLengths = new[] { 4, 6, 8, 10, 12, 14 }.Where(x => x >= minLength.Value);
					if (qualifyingLengths.Any())
					{
						AllowedLengths = qualifyingLengths.ToArray();
					}
				}
			}
			else
			{
				SupportedFormats = DefaultSupportedFormats;
			}
		}

		public static BarcodeConfig Default => new BarcodeConfig(DefaultSupportedFormats, default(int?));

		/// <summary>
		/// A new list is built on each access, so callers can't change a shared default.
		/// </summary>
		private static List<BarcodeFormat> DefaultSupportedFormats => new List<BarcodeFormat>
		{
			BarcodeFormat.QR_CODE,
			BarcodeFormat.EAN_13,
			BarcodeFormat.EAN_8,
			BarcodeFormat.ITF,
			BarcodeFormat.UPC_A,
			BarcodeFormat.UPC_E,
			BarcodeFormat.CODE_128,
			BarcodeFormat.CODE_39,
			BarcodeFormat.PDF_417
		};
	}

    public class BarcodeWidgetBasePR<V> : BinaryWidgetPR<V> where V : BarcodeBaseVWidget, new()
    {
		private const string SupportedFormatsAttribute = "barcodeFormats";
		private const string MinBarcodeLengthAttribute = "barcodeMinimumLength";
		private const int ON_SCAN_INTERACTION_DELAY_MS = 1250;
		private const int SHOW_SAVE_DELAY_MS = 500;

		protected string _answerText;
		protected BarcodeConfig _barcodeConfig;
        protected Mobile.UI.BackgroundScheduler _showSaveButtonScheduler;

		/// <summary>
		/// A missing attribute gives DeviceCamera, and a null model or form element gives the
		/// enum's default value.
		/// </summary>
		public ScannerType ScannerType => Model?.FormElement?.GetAttributeValueEnum<ScannerType>("scannerType", ScannerType.DeviceCamera) ?? default(ScannerType);

		public BarcodeWidgetBasePR(FormEntryPrompt model, FormPR parent) : base(model, parent)
        {
            IsWaitingForData = false;
            _answerText = Model.AnswerText;

			// The save-button scheduler exists only for external scanners, which is why later uses
			// go through null-conditional calls.
			if (ScannerType == ScannerType.ExternalScanner)
			{
				_showSaveButtonScheduler = Parent.BgWorker.GetScheduler(() =>
				{
					VView.ExternalScannerSaveBtn.UpdateUI();
				}, SHOW_SAVE_DELAY_MS);
			}
        }

        protected override void InitialiseView()
		{
			base.InitialiseView();

			VView.Result.Set(textFn: v => _answerText, visibleFn: _ => Model != null && HasValue(_answerText));

			var supportedFormats = new List<BarcodeFormat>();
			int? minLength = null;
			// The minimum length is read only when the format attribute is present. Format names
			// are parsed case-insensitively, and unknown names are dropped. If every name fails,
			// the empty list makes BarcodeConfig use the defaults.
			if (Model.Question.Attributes.ContainsKey(SupportedFormatsAttribute))
			{
				var attributeValues = Model.Question.Attributes[SupportedFormatsAttribute].Split(',');
				foreach (var val in attributeValues)
				{
					if (Enum.TryParse(val, true, out BarcodeFormat bf))
					{
						supportedFormats.Add(bf);
					}
				}

				if (Model.Question.Attributes.ContainsKey(MinBarcodeLengthAttribute) && int.TryParse(Model.Question.Attributes[MinBarcodeLengthAttribute], out var barcodeLength))
				{
					minLength = barcodeLength;
				}
			}
			_barcodeConfig = new BarcodeConfig(supportedFormats, minLength);

			// Every keystroke from the scanner restarts the delayed save-button refresh. The text
			// box is shown only while no answer has been stored.
			VView.ExternalScannerTextBox.Set(
				textChanged: _ => _showSaveButtonScheduler?.Schedule(),
				completed: () => HandleBarCodeResult(VView.ExternalScannerTextBox.Text),
				visibleFn: _ => Model != null && _answerText.IsNullOrEmpty(),
				excluded: ScannerType != ScannerType.ExternalScanner);

			VView.ExternalScannerSaveBtn.Set(
				size: ButtonSize,
				tapped: () => HandleBarCodeResult(VView.ExternalScannerTextBox.Text),
				visibleFn: _ => !CanClear && HasValue(VView.ExternalScannerTextBox.Text),
				excluded: ScannerType != ScannerType.ExternalScanner);

			if (ScannerType == ScannerType.ExternalScanner)
			{
				VView.ExternalScannerTextBox.Focus();
			}
		}

        protected override bool CanClear => Model != null && !Model.IsReadOnly && HasValue(_answerText);

		protected virtual void HandleBarCodeResult(string scannedCode)
		{
			// An empty scan ends waiting without touching the stored answer.
			if (!HasValue(scannedCode))
			{
				IsWaitingForData = false;
				return;
			}

			VirtualUI.D.PlaySound(DeviceSound.ScannerBeep);
			SetBinaryData(scannedCode);
			Parent.SaveAnswersForCurrentScreen(false);

			// External scanners pass -1 as the interaction delay, and camera scans pass the 1250
			// ms delay.
			if (Model.Interactions != null && Model.Interactions[0] != null)
				Parent.HandleInteraction(Model.Interactions[0], Model.FormIndex, delayMilliseconds: ScannerType == ScannerType.ExternalScanner ? -1 : ON_SCAN_INTERACTION_DELAY_MS);
		}

		public override void ClearAnswer()
		{
			_answerText = null;
			base.ClearAnswer();
		}

		public override IAnswerData GetAnswer()
		{
			if (HasValue(_answerText))
			{
				return new StringData(_answerText);
			}

			return null;
		}

		public override void SetBinaryData(string result)
		{
			_answerText = result;
			IsWaitingForData = false;

			HandleAnswerChangedOnBgWorker();
		}

		public override void RefreshWidget(FormElementStateChange changeFlag)
		{
			if (changeFlag == FormElementStateChange.ValueChanged)
			{
				// Value changes reload the text from the model unless the widget is set to ignore
				// them. Other changes go to the base handling.
				if (IgnoreDataChange) return;
				_answerText = Model.AnswerText;
				VView.UpdateUI();
			}
			else
			{
				base.RefreshWidget(changeFlag);
			}
		}

		public override void Dispose()
		{
            // The scheduler is disposed and nulled before the base dispose, so its refresh
            // callback is not scheduled again.
            _showSaveButtonScheduler?.Dispose();
            _showSaveButtonScheduler = null;

			base.Dispose();
		}
	}
}
