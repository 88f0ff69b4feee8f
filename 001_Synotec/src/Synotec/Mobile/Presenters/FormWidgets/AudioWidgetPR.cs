using NRosa.Core.Model;
using NRosa.Core.Model.Data;
using NRosa.Form.Api;
using Synotec.Common.Utils;
using Synotec.Mobile.Abstraction;
using Synotec.Mobile.Pages.FormWidgets;
using ServiceStack;

namespace Synotec.Mobile.Presenters.FormWidgets
{
    public class AudioWidgetPR : BinaryWidgetPR<AudioVWidget>
    {
		public AudioWidgetPR(FormEntryPrompt model, FormPR parent) : base(model, parent)
		{
			// A forced read-only state still leaves the model enabled; only a real read-only
			// element disables it.
			_isModelEnabled = !Model.IsReadOnlyIgnoreForce;
		}

		protected override void InitialiseView()
		{
			base.InitialiseView();

			VView.CaptureBtn.Set(isVisible: v => !CanClear && !Model.IsReadOnly, isEnabled: v => !Model.IsReadOnly, isReadOnly: AppConfig.WebForm != null, size: ButtonSize, onTap: CaptureTapped);
			VView.ChooseBtn.Set(isVisible: v => !ForceCapture && !CanClear && !Model.IsReadOnly, isEnabled: v => !Model.IsReadOnly, size: ButtonSize, onTap: ChooseTapped);
			// Playback stays available while the widget is force read-only and is disabled only
			// when the element is truly read-only.
			VView.PlayBtn.Set(isVisible: v => HasValue(_binaryName), isEnabled: v => !Model.IsReadOnlyIgnoreForce, isReadOnly: AppConfig.WebForm != null, size: ButtonSize, onTap: PlayTapped);
		}

		public void CaptureTapped()
		{
			IsWaitingForData = true;
			// A recording is a temporary capture, so it is deleted once stored; a chosen file is
			// not.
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
            if (BinaryPath.IsNullOrEmpty())
                return;

			AppConfig.Navigation.Navigate(NavigateRequest.To(AppView.ExtAudioPlay, new[] { BinaryPath }), result =>
			{
				if (result.Failed)
				{
					Parent.ShowAlert(VirtualUI.T.CouldNotPlayAudio);
					// Playback never sets IsWaitingForData; this line only resets it.
					IsWaitingForData = false;
				}
			});
		}
	}
}
