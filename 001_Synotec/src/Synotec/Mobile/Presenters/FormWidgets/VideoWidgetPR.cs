/*
 * Lets a form answer hold a video: the user can record one, choose one or play the stored one,
 * each through a navigation request to an external view. Capture and choose mark the widget as
 * waiting for data and record whether the source file is deleted after copying. The navigation
 * result is checked here only for failure, which shows an alert and clears the waiting flag. The
 * capture and play buttons are excluded when a web form is configured.
 */
using Synotec.Common;
using Synotec.Common.ServiceModel.Screens;
using Synotec.Common.Utils;
using Synotec.Mobile.Abstraction;
using Synotec.Mobile.Pages.FormWidgets;
using Synotec.Mobile.UI;
using NRosa.Core.Model;
using NRosa.Form.Api;
using NRosa.Xpath;
using ServiceStack;

namespace Synotec.Mobile.Presenters.FormWidgets;

public class VideoWidgetPR : BinaryWidgetPR<VideoVWidget>
{
    public VideoWidgetPR(FormEntryPrompt model, FormPR parent) : base(model, parent)
    {
        // Enabled state uses the read-only flag that ignores forcing, the same flag the play
        // button's enabled rule uses.
        _isModelEnabled = !Model.IsReadOnlyIgnoreForce;
    }

    protected override void InitialiseView()
    {
        base.InitialiseView();
        
        VView.CaptureBtn.Set(
            size: ButtonSize,
            visibleFn: _ => !CanClear && !Model.IsReadOnly,
            enabledFn: _ => !Model.IsReadOnly,
            excluded: AppConfig.WebForm != null,
            tapped: CaptureTapped);
            
        VView.ChooseBtn.Set(
            size: ButtonSize,
            visibleFn: _ => !ForceCapture && !CanClear && !Model.IsReadOnly,
            enabledFn: _ => !Model.IsReadOnly,
            tapped: ChooseTapped);
            
        VView.PlayBtn.Set(
            size: ButtonSize,
            visibleFn: _ => _binaryName.HasValue(),
            enabledFn: _ => !Model.IsReadOnlyIgnoreForce,
            excluded: AppConfig.WebForm != null,
            tapped: PlayTapped);
    }
    
    public void CaptureTapped()
    {
        IsWaitingForData = true;
        // Captures set DeleteSourceFile to true and chosen videos set it to false. This flag tells
        // the file-setting step whether to remove the source after copying it.
        DeleteSourceFile = true;
        _isCapture = true;

        AppConfig.Navigation.Navigate(NavigateRequest.To(AppView.ExtVideoCapture),
            result =>
            {
                if (result.Failed)
                {
                    Parent.ShowAlert(T.CouldNotCaptureVideo);
                    IsWaitingForData = false;
                }
            });
    }
    
    public void ChooseTapped()
    {
        IsWaitingForData = true;
        DeleteSourceFile = false;
        _isCapture = false;

        AppConfig.Navigation.Navigate(NavigateRequest.To(AppView.ExtVideoSelect),
            result =>
            {
                if (result.Failed)
                {
                    Parent.ShowAlert(T.CouldNotChooseVideo);
                    IsWaitingForData = false;
                }
            });
    }
    
    public void PlayTapped()
    {
        // Without a stored file there is nothing to play, so no navigation is made.
        if (BinaryPath.IsNullOrEmpty()) return;
        
        AppConfig.Navigation.Navigate(NavigateRequest.To(AppView.ExtVideoPlay, BinaryPath),
            result =>
            {
                if (result.Failed)
                {
                    Parent.ShowAlert(T.CouldNotPlayVideo);
                    IsWaitingForData = false;
                }
            });
    }
}
