/*
 * Presents an audio question in a form with three buttons: capture a new recording, choose an
 * existing one, or play the stored answer. Each button opens an external view through app
 * navigation. Capture and choose mark the widget as waiting for data. The navigation callback
 * deals only with failure: it shows an alert on the parent form and clears the waiting flag.
 */
using NRosa.Core.Model;
using NRosa.Core.Model.Data;
using NRosa.Form.Api;
using Synotec.Common.Utils;
using Synotec.Mobile.Abstraction;
using Synotec.Mobile.Pages.FormWidgets;
using ServiceStack;
using Synotec.Mobile.UI;

namespace Synotec.Mobile.Presenters.FormWidgets
{
    public class AudioWidgetPR : BinaryWidgetPR<AudioVWidget>
    {
		public AudioWidgetPR(FormEntryPrompt model, FormPR parent) : base(model, parent)
		{
			// The widget counts as enabled only when the question is not read-only, judged by the
			// flag that ignores forced read-only.
			_isModelEnabled = !Model.IsReadOnlyIgnoreForce;
		}

		protected override void InitialiseView()
		{
			base.InitialiseView();

			// Capture and choose are both hidden once there is a clearable answer, so only one
			// answer at a time can be taken. Capture and play are excluded entirely when a web
			// form is configured.
			VView.CaptureBtn.Set(visibleFn: v => !CanClear && !Model.IsReadOnly, enabledFn: v => !Model.IsReadOnly, excluded: AppConfig.WebForm != null, size: ButtonSize, tapped: CaptureTapped);
			VView.ChooseBtn.Set(visibleFn: v => !ForceCapture && !CanClear && !Model.IsReadOnly, enabledFn: v => !Model.IsReadOnly, size: ButtonSize, tapped: ChooseTapped);
			VView.PlayBtn.Set(visibleFn: v => HasValue(_binaryName), enabledFn: v => !Model.IsReadOnlyIgnoreForce, excluded: AppConfig.WebForm != null, size: ButtonSize, tapped: PlayTapped);
		}

		public void CaptureTapped()
		{
			IsWaitingForData = true;
			// A captured recording has its source file flagged for deletion. A chosen file has the
			// flag cleared in ChooseTapped.
			DeleteSourceFile = true;

			AppConfig.Navigation.Navigate(NavigateRequest.To(AppView.ExtAudioCapture), result =>
			{
				if (result.Failed)
				{
					Parent.ShowAlert(VirtualUI.T.CouldNotCaptureAudio);
					IsWaitingForData = false;
				}
			});
		}

		public void ChooseTapped()
		{
			IsWaitingForData = true;
			DeleteSourceFile = false;

			AppConfig.Navigation.Navigate(NavigateRequest.To(AppView.ExtAudioSelect), result =>
			{
				if (result.Failed)
				{
					Parent.ShowAlert(VirtualUI.T.CouldNotChooseAudio);
					IsWaitingForData = false;
				}
			});
		}

		public void PlayTapped()
		{
            // Play does nothing without a stored path, since the play view receives that path as
            // its only argument.
            if (BinaryPath.IsNullOrEmpty())
                return;

			AppConfig.Navigation.Navigate(NavigateRequest.To(AppView.ExtAudioPlay, new[] { BinaryPath }), result =>
			{
				if (result.Failed)
				{
					Parent.ShowAlert(VirtualUI.T.CouldNotPlayAudio);
					IsWaitingForData = false;
				}
			});
		}
	}
}
