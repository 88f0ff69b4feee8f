using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using NRosa.Core;
using NRosa.Core.Model;
using NRosa.Core.Model.Condition;
using NRosa.Core.Model.Data;
using NRosa.Form.Api;
using NRosa.Xpath;
using ServiceStack;
using Synotec.Common;
using Synotec.Common.ServiceModel.Mobile;
using Synotec.Common.ServiceModel.Screens;
using Synotec.Common.Utils;
using Synotec.Mobile.Abstraction;
using Synotec.Mobile.Models;
using Synotec.Mobile.Pages;
using Synotec.Mobile.Pages.FormWidgets;
using Synotec.Mobile.UI;
using static Synotec.Mobile.UI.VirtualUI;

namespace Synotec.Mobile.Presenters.FormWidgets
{
    public class OCRWidgetPR : BinaryWidgetPR<OCRVWidget>
    {
        private bool _isExecuting = false;
        public OCRWidgetPR(FormEntryPrompt model, FormPR parent) : base(model, parent) { }

        protected override void InitialiseView()
        {
            base.InitialiseView();

            VView.CaptureBtn.Set(tapped: CaptureTapped, icon: null, fontStyle: null,
                iconSize: null, size: ButtonSize, visibleFn: v => { return !CanClear && !IsReadOnly; }, enabledFn: v => { return !IsReadOnly; });

            VView.ChooseBtn.Set(tapped: ChooseTapped, icon: null, fontStyle: null, iconSize: null,
                size: ButtonSize, visibleFn: v => { return !ForceCapture && !CanClear && !IsReadOnly; }, enabledFn: v => { return !IsReadOnly; });

            // The editable text box is shown only in RawText mode. JSON results are stored without
            // being displayed.
            VView.Text.Set(Model?.AnswerText,
                            placeholderFn: _ => !Model.IsReadOnly ? T.OcrTextPlaceholder : string.Empty,
                            fontSize: _AnswerFontSize,
                            textChanged: _ => HandleAnswerChangedOnBgWorker(clearHotData: true),
                            visibleFn: _ => ProcessFile && CanClear, enabledFn: _ => ProcessFile && !IsReadOnly);
        }

        /// <summary>
        /// Check for the readonly property for the question
        /// </summary>
        protected bool IsReadOnly => Model.IsReadOnly;

        /// <summary>
        /// True if an answer exists or the text box holds text; the choose and capture buttons are then hidden.
        /// </summary>
        protected override bool CanClear => base.CanClear || (VView?.Text?.Text.HasValue()) == true;

        /// <summary>
        /// A flag whether the OCR call processes the output file to raw text or shows raw json from OCR.
        /// If not provided the OCR returns the raw json from OCR.
        /// </summary>
        protected ResultMode ResultMode => Model?.FormElement?.GetAttributeValueEnum<ResultMode>("resultMode", ResultMode.Json) ?? ResultMode.Json;

        /// <summary>
        /// Helper boolean whether the OCR call processes the file for raw text or shows raw json from OCR.
        /// </summary>
        protected bool ProcessFile => ResultMode == ResultMode.RawText;

        /// <summary>
        /// flag whether crop function should be enabled
        /// </summary>
        protected bool AllowImageCrop => Model?.FormElement?.GetAttributeValueBool("allowImageCrop") ?? false;

        /// <summary>
        /// Opens the Crop Image view for the given file.
        /// </summary>
        /// <param name="filePath"></param>
        private void CropImageExecuteRequest(string filePath)
        {
            // No crop view opens while an OCR request is running.
            if (Model == null || !filePath.HasValue() || _isExecuting) return;

            try
            {
                AppConfig.Navigation.Navigate(NavigateRequest.To(AppView.ImageCropDisplay, this, filePath), result =>
                {
                    if (result.Failed)
                    {
                        Parent.ShowAlert(T.CouldNotCropImage);
                        IsWaitingForData = false;
                    }
                });
            }
            catch (Exception e)
            {
                // Marking the image as cropped makes a later SetBinaryData skip the crop step and
                // go straight to OCR.
                HasCropped = true;
                Parent?.ShowAlert(e.Message.StripSynotecMentions());
            }
        }

        /// <summary>
        /// Sends the image to the OCR service in the background and puts the result into the text box.
        /// </summary>
        /// <param name="filePath"></param>
        private void TryExecuteRequest(string filePath)
        {
            try
            {
                // Set before queueing so a crop request arriving meanwhile is ignored. It is
                // cleared in the worker's finally block, or in the outer catch if queueing itself
                // throws.
                _isExecuting = true;
                Parent.SetBusy(true, busyMessage: T.ProcessingImage, forceUpdate: true); // Block UI input
                Parent.BgWorker.Queue(() =>
                {
                    try
                    {
                        var url = string.Empty;
                        var accessKey = ServiceAccess.MakeAccessKey(AppConfig.Provider.Id);

                        using (var service = new JsonServiceClient())
                        {
                            // An OCR call longer than 30 seconds fails and clears the answer.
                            service.Timeout = TimeSpan.FromSeconds(30);
                            // With the feature flag on, the access key goes in a header. Otherwise
                            // it goes in the query string.
                            if (AppConfig.IsFeatureEnabled(MobileFeatureFlag.ApiHeaderAccessKeys))
                            {
                                service.Headers.Add("AccessKey", ServiceAccess.MakeAccessKey(AppConfig.Provider.Id));
                                url = $"{AppConfig.Settings.ApiServiceUrl}ocr?ProcessFile={ProcessFile}";
                            }
                            else
                            {
                                url = $"{AppConfig.Settings.ApiServiceUrl}ocr?AccessKey={accessKey}&ProcessFile={ProcessFile}";
                            }

                            using (var fs = AppConfig.FileSystem.FileOpen(filePath, FileMode.Open))
                            {
                                var filename = Path.GetFileName(filePath);

                                // ProcessFile in the query picks plain text or raw JSON, and the
                                // response string becomes the text box content as is. The file is
                                // posted under the form field "file".
                                VView.Text.Text = service.PostFile<string>(url, fs, filename, "application/octet-stream", "file");
                                HandleAnswerChangedOnBgWorker(clearHotData: true);
                                fs.Close();
                            }
                        }

                        // Fire onchange interaction in the ocr widget if defined
                        if (Model?.Interactions != null && Model?.Interactions[0] != null)
                        {
                            Parent.HandleInteraction(Model.Interactions[0], Model.FormIndex);
                        }
                    }
                    catch (Exception e)
                    {
                        // If the model is gone there is nothing to clear or alert on. The finally
                        // block still resets the flags and the busy state.
                        if (Model == null) return;
                        ClearAnswer();
                        Parent.ShowAlert(e.Message.StripSynotecMentions());
                    }
                    finally
                    {
                        _isExecuting = false;
                        IsWaitingForData = false; // Received data
                        ((PagePresenterBase<FormScreen, FormVPage>)Parent)?.SetBusy(false, null, true);
                    }
                });
            }
            catch (Exception e)
            {
                _isExecuting = false;
                IsWaitingForData = false; // Received data
                ClearAnswer();
                Parent?.ShowAlert(e.Message.StripSynotecMentions());
            }
        }

        /// <summary>
        /// Opens Capture Image extension.
        /// </summary>
        private void CaptureTapped()
        {
            IsWaitingForData = true;
            // A captured image is a temp file and is flagged for deletion. A chosen file is not.
            DeleteSourceFile = true;
            _isCapture = true;
            var range = new List<object>();
            try
            {
                var file = AppConfig.TempImageCapturePath;
                range.AddRange(new object[] { file, false });  // default filepath , noOpen

                // Records the image time before the page opens. An XPath error aborts with an
                // alert and releases the wait.
                NRosa.Core.Model.Condition.EvaluationContext.InitHotData(Model.DataName);
                NRosa.Core.Model.Condition.EvaluationContext.SetHotData(NRosa.Core.Model.Condition.HotDataType.ImgDate, CoreTime.Now);
            }
            catch (XPathException x)
            {
                Parent.ShowAlert(x.Message);
                IsWaitingForData = false;
                return;
            }

            AppConfig.Navigation.Navigate(NavigateRequest.To(AppView.ExtImageCapture, range.ToArray()), result =>
            {
                if (result.Failed)
                {
                    Parent.ShowAlert(AppStrings.Current.CouldNotCaptureImage);
                    IsWaitingForData = false;
                }
            });
        }

        /// <summary>
        /// Opens Select Image extension.
        /// </summary>
        private void ChooseTapped()
        {
            IsWaitingForData = true;
            DeleteSourceFile = false;
            _isCapture = false;
            var range = new List<object>();
            try
            {
                NRosa.Core.Model.Condition.EvaluationContext.InitHotData(Model.DataName);
                NRosa.Core.Model.Condition.EvaluationContext.SetHotData(NRosa.Core.Model.Condition.HotDataType.ImgDate, CoreTime.Now);
            }
            catch (XPathException x)
            {
                Parent.ShowAlert(x.Message);
                IsWaitingForData = false;
                return;
            }
            AppConfig.Navigation.Navigate(NavigateRequest.To(AppView.ExtImageSelect, range.ToArray()), result =>
            {
                if (result.Failed)
                {
                    Parent.ShowAlert(AppStrings.Current.CouldNotCaptureImage);
                    IsWaitingForData = false;
                }
            });
        }

        /// <summary>
        /// Fetches OCR answer data from the widget controls.
        /// </summary>
        public override IAnswerData GetAnswer()
        {
            // An empty text box counts as no answer rather than an empty string.
            if (VView == null || VView.Text == null || !VView.Text.Text.HasValue())
            {
                return null;
            }
            return new StringData(VView.Text.Text);
        }

        /// <summary>
        /// Resets answer and data.
        /// </summary>
        public override void ClearAnswer()
        {
            // CanClear also looks at the text box, so the text must be emptied for the capture and
            // choose buttons to show again.
            VView.Text.Text = null;
            base.ClearAnswer();
        }

        public override void SetBinaryData(string result)
        {
            // Cropping runs first. When crop is allowed and this image has not been cropped yet,
            // only the crop view opens and nothing is stored or sent to OCR on this call.
            if (AllowImageCrop && !HasCropped)
            {
                CropImageExecuteRequest(result);
                return;
            }
            // An empty result skips the size check and clears the file through SetFile.
            if (result.HasValue())
            {
                // Invalid or file too large to load
                var chk = IsFileTooLarge(result);
                // A file that is too large leaves the previous file and answer untouched.
                if (chk.Failed)
                {
                    Parent.ShowAlert(chk.Message.ToString());
                    return;
                }
            }
            // Resetting here means the next image picked is offered for cropping again.
            HasCropped = false;

            // Put the image file on the widget
            SetFile(result);

            // Calls OCR to obtain the data in the image
            TryExecuteRequest(BinaryPath);

            HandleAnswerChangedOnBgWorker(true, false, null, true, false, true);
        }
    }
}
