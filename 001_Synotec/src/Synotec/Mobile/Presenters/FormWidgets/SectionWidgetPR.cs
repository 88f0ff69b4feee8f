/*
 * Presents a section header that can show an image, taken either from a fixed media file in the
 * form definition or from the field's answer. With no media file the image is dynamic. The answer
 * is then resolved to a file in the form's data directory, or treated as a URI and downloaded
 * through FileLoader. Icons stand in while the image loads or when it cannot be found. A scheduler
 * built in the constructor reruns FetchDynamicImage and refreshes the view; RefreshWidget
 * schedules it after answer changes, and Dispose releases it.
 */
using System;
using System.IO;
using Synotec.Common.ServiceModel.Screens;
using Synotec.Common.Utils;
using Synotec.Mobile.Abstraction;
using Synotec.Mobile.Models;
using Synotec.Mobile.Pages.FormWidgets;
using Synotec.Mobile.UI;
using Synotec.Mobile.Workers;
using NRosa.Core.Model;
using NRosa.Core.Model.Data;
using NRosa.Form.Api;
using ServiceStack;

namespace Synotec.Mobile.Presenters.FormWidgets
{
    public class SectionWidgetPR : FormWidgetPresenter<SectionVWidget>
    {
        /// <summary>
        /// Delay in milliseconds given to ScheduleOrRunNow after an answer change.
        /// </summary>
        const int DYNAMIC_IMAGE_DELAY_MS = 500;

        BackgroundScheduler _dynamicImageScheduler;

        public SectionWidgetPR(FormEntryPrompt model, FormPR parent) : base(model, parent)
        {
            // Only dynamic images need re-fetching, so with a fixed media file there is no
            // scheduler and the later ?. calls on it do nothing.
            if (IsDynamicImage)
            {
                _dynamicImageScheduler = parent.BgWorker.GetScheduler(() =>
                {
                    FetchDynamicImage();
                    VView.UpdateUI(updateAllProps: false);
                });
            }
        }

        protected override void InitialiseView()
        {
            base.InitialiseView();
            
            AnswerText = Model.AnswerText;
            
            // With no header text and no image the section collapses to a thin spacer with fixed
            // padding and, outside flow layout, a height of 2; otherwise the height is left as
            // NaN.
            VView.Flex.PaddingFn = () => !VView.HasHeaderText && !HasImage ? FlexExtensions.TopBottom(1, 0) : FlexExtensions.All(0);
            if (DisplayType != WidgetDisplayType.FlowLayout)
            {
                VView.Flex.HeightFn = () => !VView.HasHeaderText && !HasImage ? 2 : float.NaN;
            }

            // A fixed media file takes precedence over _imagePath, which FetchDynamicImage fills
            // for dynamic images; Icon carries the not-found or loading placeholder.
            VView.Image.Set(tapped: ImageTapped,
                pathFn: _ => Model.MediaFileName.HasValue() ? Parent.Model.GetFilePath(Model.MediaFileName) : _imagePath,
                visibleFn: _ => HasImage,
                iconFn: _ => Icon);
            VView.HeaderLayout.Set(visibleFn:_ => VView.HasHeaderText, forceDisableScrollbar: false);
            if (IsDynamicImage)
            {
                // The first fetch runs inline here; later ones go through the scheduler.
                FetchDynamicImage();
            }
        }

        public string Icon { get; set; }
        string _imagePath { get; set; }
        public bool IsDynamicImage => Model.MediaFileName.IsNullOrEmpty();
        protected override WidgetDisplayType DisplayType => base.DisplayType == WidgetDisplayType.FlowLayout ? WidgetDisplayType.FlowLayout : WidgetDisplayType.Vertical;
        /// <summary>
        /// A placeholder icon also counts, so the image area stays visible while a download is
        /// pending or after it fails.
        /// </summary>
        public bool HasImage => AnswerText.HasValue() || Model.MediaFileName.HasValue() || Icon.HasValue();
        string AnswerText { get; set; }

        public Uri ImageUri
        {
            get
            {
                // A URI is offered only when no local file was found; an answer that is not an
                // absolute URI makes the Uri constructor throw and yields null.
                if (ImageFilePath.HasValue())
                {
                    return null;
                }
                if (string.IsNullOrEmpty(AnswerText))
                {
                    return null;
                }

                try
                {
                    return new Uri(AnswerText);
                }
                catch (Exception)
                {
                    return null;
                }
            }
        }


        public string ImageFilePath
        {
            get
            {
                if (!string.IsNullOrEmpty(Model.MediaFileName))
                {
                    return Parent.Model.GetFilePath(Model.MediaFileName);
                }

                if (string.IsNullOrEmpty(AnswerText))
                {
                    return null;
                }
                
                // Only the part before the first '|' names the file; for the answer "abc.jpg|x",
                // "abc.jpg" is passed through ToValidFileName and looked up in the data directory.
                var guidFileName = AnswerText.Contains("|") ? AnswerText.Split('|')[0] : AnswerText;
                
                //now see if we have it already in the file system
                var localPath = Path.Combine(Parent.FormEntry.DataDirectory, guidFileName.ToValidFileName());
                // Null while the file is not on disk, which lets FetchDynamicImage fall back to
                // ImageUri.
                return !AppConfig.FileSystem.FileExists(localPath) ? null : localPath;
            }
        }


        public string BinaryPath { get; set; }

        public void FetchDynamicImage()
        {
            // Reset first so an earlier image or icon does not outlive a changed answer.
            _imagePath = null;
            Icon = null;
            
            string filePath = ImageFilePath;

            if (string.IsNullOrEmpty(AnswerText) && string.IsNullOrEmpty(Model.MediaFileName))
            {
                BinaryPath = null;
                _imagePath = null;
                
                return;
            }

            // An answer that is neither a local file nor a valid URI gets the not-found icon and
            // no download.
            if (string.IsNullOrEmpty(filePath) && ImageUri == null)
            {
                Icon = SystemIcon.NotFound.ToString();
                return;
            }

            if (!string.IsNullOrEmpty(filePath))
            {
                //we already have the image on file
                _imagePath = filePath;
                return;
            }

            //try to fetch the file locally first
            //check if we have it locally, start loading it if not
            var destFilePath = FileLoader.RequestFilePath(AnswerText, (path, uri) =>
            {
                // The callback is queued back on the background worker and ignored if the model is
                // gone or the answer changed since this request, so a slow download cannot replace
                // a newer image.
                Parent?.BgWorker.Queue(() =>
                {
                    if (Model is null) return;
                    if (AnswerText != uri) return;
                    // FileLoader reports failure with the path "FAILED"; a good file is resized to
                    // the parent's ImgResizeTo before use.
                    bool failed = path == "FAILED";
                    if (!failed)
                    {
                        D.ResizeImageFile(path, Parent.ImgResizeTo);
                    }

                    _imagePath = failed ? null : path;
                    Icon = failed ? SystemIcon.NotFound.ToString() : null;
                    VView.UpdateUI(updateAllProps: false);
                });
            });
            // The returned path is an existing file, used at once, or the status "FAILED" or
            // "DOWNLOADING", shown as the not-found or loading icon.
            if (AppConfig.FileSystem.FileExists(destFilePath))
            {
                _imagePath = destFilePath;
                return;
            }

            if (destFilePath == "FAILED")
            {
                Icon = SystemIcon.NotFound.ToString();
            }
            else if (destFilePath == "DOWNLOADING")
            {
                Icon = SystemIcon.Loading.ToString();
            }
        }

        public void ImageTapped()
        {
            // Enlarging is opt-in: a missing or empty "enlargeOnPress" attribute makes a tap do
            // nothing.
            if (!Model.FormElement.Attributes.ContainsKey("enlargeOnPress") || string.IsNullOrEmpty(Model.FormElement.Attributes["enlargeOnPress"]))
            {
                return;
            }
            
            try
            {
                // Opens the image display with the section's long text and the path the view
                // currently shows; a failure is logged and reported with an alert.
                AppConfig.Navigation.Navigate(NavigateRequest.To(AppView.ImageDisplay, Model.LongText, VView.Image?.Path));
            }
            catch (Exception ex)
            {
                AppConfig.Logger.Error(ex);
                Parent.ShowAlert(T.CouldNotDisplayImage);
            }
        }
        public override void RefreshWidget(FormElementStateChange changeFlag)
        {
            if (changeFlag == FormElementStateChange.AnswerText)
            {
                // Answer changes flagged to be ignored leave both the text and the image
                // untouched.
                if (IgnoreDataChange) return;
                AnswerText = Model.AnswerText;
                // The stored text changes at once, while the image fetch goes through the
                // scheduler with the 500 ms delay, passing whether the current screen is being
                // saved.
                _dynamicImageScheduler?.ScheduleOrRunNow(Parent.IsSavingCurrentScreen, delayMs: DYNAMIC_IMAGE_DELAY_MS);
                VView.UpdateUI(updateAllProps: false);
            } 
            else if (changeFlag == FormElementStateChange.QuestionText)
            {
                VView.UpdateUI(updateAllProps: false);
                base.RefreshWidget(changeFlag);
            }
            else if (changeFlag == FormElementStateChange.HintText)
            {
                VView.UpdateUI(updateAllProps: false);
                base.RefreshWidget(changeFlag);
            }
            else
            {
                base.RefreshWidget(changeFlag);
            }
        }

        public override IAnswerData GetAnswer()
        {
            StringData data = null;
            // An empty answer gives null rather than empty string data.
            if (AnswerText.HasValue())
            {
                data = new StringData(AnswerText);
            }
            return data;
        }

        public override void ClearAnswer()
        {
            
        }

        public override void Dispose()
        {
            // Disposed and nulled before base.Dispose, so later ?. calls on the scheduler do
            // nothing.
            _dynamicImageScheduler?.Dispose();
            _dynamicImageScheduler = null;
            
            base.Dispose();
        }
    }
}
