/*
 * Presents an image question on a form: the picture can be captured with the camera, chosen from
 * the device, edited by tapping it, or downloaded from a URL. Each route ends in SetBinaryData,
 * which checks the file size, copies the file under a time-based name through SetFile, reads GPS
 * data from the image when geo is included, and then raises the answer change on the background
 * worker. GetAnswer later builds the stored answer as the file name, optionally followed by "|"
 * and the geo text. Initialise and RefreshWidget split that answer back into _binaryName and
 * _geoData. With copyOnEdit set, the widget can share a file with another image question that has
 * the same answer, and it copies that file before editing it.
 */
using System;
using System.IO;
using System.Collections.Generic;
using NRosa.Form.Api;
using Synotec.Mobile.UI;
using Synotec.Mobile.Pages.FormWidgets;
using Synotec.Mobile.Abstraction;
using Synotec.Common;
using Synotec.Common.ServiceModel.Screens;
using Synotec.Common.Utils;
using NRosa.Core.Model;
using NRosa.Core.Model.Data;
using NRosa.Xpath;
using NRosa.Core.Model.Condition;
using Synotec.Mobile.Workers;
using System.Linq;
using ServiceStack;

namespace Synotec.Mobile.Presenters.FormWidgets
{
    public class ImageWidgetPR : DynamicImageWidgetPR<ImageVWidget>
    {
        /// <summary>
        /// Geo text taken from the part of the answer after "|", or read from the image's GPS data.
        /// GetGeoText and GeoTextTapped parse it with ToGeoPosition.
        /// </summary>
        string _geoData;
        /// <summary>
        /// Set only when an edit opens the sketch screen. GetAnswer crops the image once and then
        /// clears it; ClearAnswer and a failed sketch navigation also clear it.
        /// </summary>
        bool _cropWhiteSpace;

        public ImageWidgetPR(FormEntryPrompt model, FormPR parent) : base(model, parent)
        {
        }

        protected override void InitialiseView()
        {
            base.InitialiseView();

            // The capture button is hidden once there is an answer to clear. It is left out
            // entirely when AppConfig.WebForm is set.
            VView.CaptureBtn.Set(size: ButtonSize,
                visibleFn: v => !CanClear && !IsReadOnly,
                excluded: !(AppConfig.WebForm == null),
                tapped: CaptureTapped);

            // ForceCapture hides this button, leaving the camera as the only way to add an image.
            VView.ChooseBtn.Set(size: ButtonSize,
                visibleFn: v => !ForceCapture && !CanClear && !IsReadOnly,
                tapped: ChooseTapped);

            // The image stays visible while it shows an icon such as the loading icon set by
            // HandleImagePath, even with no file. The 1000 ms throttle keeps double taps from
            // opening two screens.
            VView.Image.Set(tapped: ImageTapped,
                pathFn: v => BinaryPath,
                visibleFn: v => ImageVisible || Icon.HasValue(),
                tappedThrottleTimeoutMsOverride: 1000,
                autoFitToScreen: true,
                isReadOnlyFn: v => IsReadOnly,
                iconFn: imageIcon => Icon);

            VView.InfoText.Set(fontColor: VirtualUI.S.Color_TextMediumDark, 
                fontStyle: FontStyle.Italic, 
                fontSize: VirtualUI.S.FontSize_S, 
                textFn: GetInfoText,
                visibleFn: v => Model != null && BinaryPath.HasValue() && !Icon.HasValue(), 
                excluded: !(AppConfig.WebForm == null));

            VView.GeoText.Set(fontColor: VirtualUI.S.Color_Hyperlink,
                tapped: GeoTextTapped,
                textFn: GetGeoText,
                visibleFn: v => Model != null && BinaryPath.HasValue() && _geoData.HasValue());
        }

        public override void Initialise()
        {
            base.Initialise();

            // An answer such as "a.jpg|x" gives _binaryName "a.jpg" and _geoData "x". An answer
            // with no "|" leaves both fields as the base class set them.
            if (Model.AnswerText.HasValue() && Model.AnswerText.Contains("|"))
            {
                var binAndGeo = Model.AnswerText.Split('|');
                _binaryName = binAndGeo[0];
                _geoData = binAndGeo[1];
            }

            // For a dynamic image that already has a file, the dynamic image is fetched now. With
            // copyOnEdit, if another image-choose question holds the same file name, its generic
            // reference is recorded as DynamicSource. The check against source.AnswerText always
            // passes, because FindSourcePrompt only returns prompts whose answer equals this one.
            if (IsDynamicImage && ImageVisible)
            {
                FetchDynamicImage();

                if (CopyOnEdit)
                {
                    FormEntryPrompt source = FindSourcePrompt(Model.TextID, Model.AnswerText);
                    if (source != null && source.AnswerText != Model.AnswerText)
                        Model.mTreeElement.DynamicSource = source.mTreeElement?.GetRef()?.Genericize()?.ToString();
                }
            }
        }

        protected override bool IsDynamicImage => !CaptureFromUrl;

        /// <summary>
        /// Is false when the attribute is missing or does not parse as a boolean.
        /// </summary>
        bool CopyOnEdit => Model.FormElement.GetAttributeValue("copyOnEdit").ToBoolOrNull().GetValueOrDefault();
        public bool ImageVisible => Model != null && BinaryPath.HasValue();

        public GeoMapType MapDisplayType
        {
            get
            {
                // Is Standard when "displayKind" is absent. Otherwise the attribute text is parsed
                // as a GeoMapType member.
                GeoMapType displayType = GeoMapType.Standard;

                if (Model.FormElement.Attributes.ContainsKey("displayKind"))
                {
                    displayType = (GeoMapType)Enum.Parse(typeof(GeoMapType), Model.FormElement.Attributes["displayKind"]);
                }

                return displayType;
            }
        }

        public int GeoAccuracy
        {
            get
            {
                // Is 10 when "accuracy" is absent. CaptureTapped passes this value to
                // CaptureLocation as the accuracy to request.
                int accuracy = 10;

                if (Model.FormElement.Attributes.ContainsKey("accuracy"))
                {
                    int.TryParse(Model.FormElement.Attributes["accuracy"], out accuracy);
                }

                return accuracy;
            }
        }

        string OverlayGeo => Model.FormElement.GetAttributeValue("overlayGeo");

        string MapTileSourceUrl
        {
            get
            {
                // Tiles are only supplied for the Custom map type. A Custom map with no
                // "mapTileSourceUrl" falls back to the app-wide maps URL.
                if (MapDisplayType != GeoMapType.Custom)
                    return null;

                string url = Model.FormElement.GetAttributeValue("mapTileSourceUrl");

                if (!url.HasValue())
                    return AppConfig.Provider.GlobalAppMapsUrl;

                return url;
            }
        }

        /// <summary>
        /// A watermark is drawn when either a text template or a formula is configured.
        /// GenWatermarkParams gives the template priority.
        /// </summary>
        public bool ApplyWatermark => Model.FormElement.GetAttributeValue("templateValue").HasValue()
            || Model.FormElement.GetAttributeValue("formulaValue").HasValue();

        public string WatermarkBgColor => Model.FormElement.GetAttributeValue("watermarkBgColor");

        public ScreenDesignFontStyle WatermarkStyle =>
            Model.FormElement.FromJsonAttribute<ScreenDesignFontStyle>("watermarkStyle") ?? new ScreenDesignFontStyle();

        public ScreenDesignAlignment WatermarkAlignment =>
            Model.FormElement.GetAttributeValueEnum("watermarkAlignment", 
                ScreenDesignAlignment.TopLeft);

        public bool EnableWatermarkStrokeOutline => Model.FormElement.GetAttributeValue("enableWatermarkStrokeOutline").ToBoolOrNull().GetValueOrDefault();

        string GetInfoText(VTextControl v)
        {
            // Returns empty while hidden. Otherwise it shows the view-only hint when the widget is
            // disabled, and the edit hint when it is enabled.
            if (!VView.InfoText.Visible)
                return string.Empty;

            if (!IsEnabled(VView))
                return VirtualUI.T.TapOnImageHintViewOnly;

            return VirtualUI.T.TapOnImageHint;
        }

        string GetGeoText(VTextControl v)
        {
            if (!VView.GeoText.Visible)
                return string.Empty;

            // Geo text that does not parse gives an empty label instead of throwing.
            var geo = _geoData.ToGeoPosition();
            return geo?.GetDisplayText(VirtualUI.D.IsWide, VirtualUI.P.MeasurementType) ?? string.Empty;
        }

        public void CaptureTapped()
        {
            // URL-sourced widgets fetch the image instead of opening the camera.
            if (CaptureFromUrl)
            {
                FetchAnswerFromTargetUrl();
                return;
            }

            IsWaitingForData = true;
            // The camera writes to a temporary file, so SetFile deletes that file after copying
            // it. _isCapture lets SetFile copy the new image to the gallery.
            DeleteSourceFile = true;
            _isCapture = true;

            List<object> @params = new List<object>();

            if (IncludeGeo)
            {
                // Without GPS the capture is abandoned, so that no image is stored without the
                // location it requires.
                if (!AppConfig.Geo.HasGPS)
                {
                    Parent.ShowAlert(VirtualUI.T.EnableGPS);
                    IsWaitingForData = false;
                    return;
                }

                AppConfig.Geo.CaptureLocation(null, 30, GeoAccuracy, true, true);
            }

            try
            {
                string tempPath = AppConfig.TempImageCapturePath;
                @params.AddRange(new object[] { tempPath, IncludeGeo });
                // The capture time is stored as ImgDate hot data. SetFile names the file from this
                // time, and watermark formulas can read it.
                EvaluationContext.InitHotData(Model.DataName);
                EvaluationContext.SetHotData(HotDataType.ImgDate, CoreTime.Now);
                if (ApplyWatermark)
                    @params.AddRange(GenWatermarkParams());
            }
            catch (XPathException ex)
            {
                // Location capture was already started, so it is stopped before the method gives
                // up.
                AppConfig.Geo.RaiseLocationCapturedAndStop();
                Parent.ShowAlert(ex.Message);
                IsWaitingForData = false;
                return;
            }

            NavigateRequest navigateRequest;

            // The in-app camera is used when an overlay image is set and the device is not
            // Windows, or when the user has the basic camera selected. Its parameter list replaces
            // the one built above, so the watermarker is added again after Clear.
            if ((Model.MediaFileName.HasValue() && AppConfig.DeviceInfo.OS != DeviceOS.Windows) || AppConfig.User.BasicCamera)
            {
                // The overlay path is null when only BasicCamera chose this branch.
                string filePath = Model.MediaFileName.HasValue()
                    ? Path.Combine(Parent.Model.DataDirectory, Model.MediaFileName) : null;

                @params.Clear();
                @params.AddRange(new object[] { (Action<string>)SetBinaryData, filePath, 
                    Parent.ImgResizeTo, IncludeGeo, 
                    (Action<string, GeoPosition, int>)VirtualUI.D.ScaleImageAndAddMetaData });

                if (ApplyWatermark)
                    @params.AddRange(GenWatermarkParams());

                IsWaitingForData = true;
                navigateRequest = NavigateRequest.To(AppView.ImageCapture, @params.ToArray());

                AppConfig.Navigation.Navigate(
                    navigateRequest,
                    result =>
                    {
                        if (result.Failed)
                            IsWaitingForData = false;
                    });
            }
            else
            {
                // Windows with an overlay falls through to the external camera. The user is warned
                // that the overlay will be missing, and the capture still goes ahead.
                if (Model.MediaFileName.HasValue() && AppConfig.DeviceInfo.OS == DeviceOS.Windows)
                    Parent.ShowAlert(VirtualUI.T.OverlayNotSupported);

                // The external capture receives the temporary path, the geo flag and, when
                // configured, the watermarker.
                navigateRequest = NavigateRequest.To(AppView.ExtImageCapture, @params.ToArray());

                AppConfig.Navigation.Navigate(
                    navigateRequest,
                    result =>
                    {
                        if (result.Failed)
                        {
                            AppConfig.Geo.RaiseLocationCapturedAndStop();
                            Parent.ShowAlert(VirtualUI.T.CouldNotCaptureImage);
                            IsWaitingForData = false;
                        }
                    });
            }
        }

        public void ChooseTapped()
        {
            IsWaitingForData = true;
            // A chosen file belongs to the user, so SetFile copies it without deleting it. No
            // gallery copy is made either.
            DeleteSourceFile = false;
            _isCapture = false;
            var @params = new List<object>();

            try
            {
                EvaluationContext.InitHotData(Model.DataName);
                EvaluationContext.SetHotData(HotDataType.ImgDate, CoreTime.Now);
                // The parameter list is empty when no watermark is configured.
                @params.AddRange(GenWatermarkParams());
            }
            catch (XPathException ex)
            {
                Parent.ShowAlert(ex.Message);
                IsWaitingForData = false;
                return;
            }

            NavigateRequest navigateRequest = NavigateRequest.To(AppView.ExtImageSelect, @params.ToArray());

            AppConfig.Navigation.Navigate(
                navigateRequest,
                result =>
                {
                    if (result.Failed)
                    {
                        Parent.ShowAlert(VirtualUI.T.CouldNotCaptureImage);
                        IsWaitingForData = false;
                    }
                });
        }

        private object[] GenWatermarkParams()
        {
            // Returns an empty array, so callers can always append the result with AddRange.
            if (!ApplyWatermark)
                return new object[] { };

            var watermarker = VirtualUI.D.GetWatermarker();
            watermarker.Style = WatermarkStyle;
            watermarker.BgColor = WatermarkBgColor;
            watermarker.Alignment = WatermarkAlignment;
            watermarker.EnableWatermarkStrokeOutline = EnableWatermarkStrokeOutline;
            // The text is evaluated lazily, each time the watermarker asks for it, so it reflects
            // the form data and ImgDate at drawing time. An XPath error shows an alert and draws
            // no text.
            watermarker.TextFn = () =>
            {
                try
                {
                    var template = Model?.FormElement?.GetAttributeValue("templateValue");
                    if (template.HasValue())
                        return Model?.EvalText(template);

                    var formula = Model?.FormElement?.GetAttributeValue("formulaValue");
                    if (formula.HasValue())
                        return Model?.EvalFormula(formula);

                    return string.Empty;
                }
                catch (XPathException ex)
                {
                    Parent?.ShowAlert(ex.Message);
                    return string.Empty;
                }
            };

            return new object[] { watermarker };
        }

        public void ImageTapped()
        {
            // Taps are ignored while an icon such as the loading icon is shown, or while any
            // widget on the form is still waiting for data.
            if (Icon.HasValue() || Parent.FindWaitingWidget() != null)
                return;

            if (IsReadOnly)
            {
                // READ ONLY

                NavigateRequest navigateRequest = NavigateRequest.To(AppView.ImageDisplay, new object[] { Model.LongText, BinaryPath });
                AppConfig.Navigation.Navigate(
                    navigateRequest,
                    result =>
                    {
                        if (result.Failed)
                        {
                            Parent.ShowAlert(VirtualUI.T.CouldNotDisplayImage);
                        }
                    });
            }
            else
            {
                // EDITABLE

                IsWaitingForData = true;
                DeleteSourceFile = true;
                _isCapture = false;
                _cropWhiteSpace = true;

                // Before the first edit of a file shared with another image question, the file is
                // copied under a new name. BinaryPath is evaluated before SetFile changes
                // _binaryName, so the old path is the source. DeleteSourceFile is switched off so
                // the shared original survives for the other question. It is then restored.
                if (CopyOnEdit && this.Model.mTreeElement.DynamicSource.IsNullOrEmpty())
                {
                    FormEntryPrompt source = FindSourcePrompt(Model.TextID, Model.AnswerText);
                    if (source != null)
                    {
                        bool deleteFileInit = DeleteSourceFile;
                        DeleteSourceFile = false;
                        SetBinaryData(BinaryPath);
                        DeleteSourceFile = deleteFileInit;
                        Model.mTreeElement.DynamicSource = source.mTreeElement?.GetRef()?.Genericize()?.ToString();
                    }
                }

                // Change current time with the current image creation date.
                if (_binaryName != null)
                {
                    // SetFile names the edited file from ImgDate, so the sketch keeps the image's
                    // original creation time in its name.
                    DateTime? date = _binaryName.GetMediaCreateDate();
                    if (date.HasValue)
                    {
                        EvaluationContext.InitHotData(Model.DataName);
                        EvaluationContext.SetHotData(HotDataType.ImgDate, date.Value);
                    }
                }

                // The sketch screen receives this presenter, which lets it hand the edited image
                // back to this widget.
                NavigateRequest navigateRequest = NavigateRequest.To(AppView.SketchCapture, new object[] { this, BinaryPath });
                AppConfig.Navigation.Navigate(
                    navigateRequest,
                    result =>
                    {
                        if (result.Failed)
                        {
                            Parent.ShowAlert(VirtualUI.T.CouldNotCaptureImage);
                            IsWaitingForData = false;
                            _cropWhiteSpace = false;
                        }
                    });
            }
        }

        public void GeoTextTapped()
        {
            // Does nothing when there is no geo text or it does not parse.
            if (_geoData.IsNullOrEmpty())
                return;

            GeoPosition geo = _geoData.ToGeoPosition();
            if (geo == null)
                return;

            geo.Title = VView.TitleText.Text;
            geo.Subtitle = VView.HelpText.Text;

            // Shows a map with this one position. The tile URL is null unless the map type is
            // Custom, and the overlay formula is evaluated against this question.
            AppConfig.Navigation.Navigate(
                   NavigateRequest.To(AppView.MapDisplay, new List<GeoPosition>(){geo},
                        VView.TitleText.Text, false, MapDisplayType, MapTileSourceUrl,
                        MappingUtils.EvaluateOverlayGeo(OverlayGeo, Model.EvalFormula)));
        }

        private FormEntryPrompt FindSourcePrompt(string textId, string answerText)
        {
            // Walking the form moves the controller's shared position. The starting index is saved
            // here and restored at the end, so the user's place is unchanged whether or not a
            // match is found.
            FormIndex currentIndex = Parent.FormController.FormIndex;

            Parent.FormController.JumpToIndex(FormIndex.CreateBeginningOfFormIndex());

            int @event;
            FormEntryPrompt source = null;

            while ((@event = Parent.FormController.StepToNextEvent(false)) != FormEntryController.EVENT_END_OF_FORM)
            {
                if (@event == FormEntryController.EVENT_QUESTION)
                {
                    // Matches the first image-choose question, other than this one, whose answer
                    // equals the given answer. SafeEquals also matches when both answers are null.
                    source = Parent.FormController.GetQuestionPrompts()
                        .FirstOrDefault(p => p.ControlType == Constants.CONTROL_IMAGE_CHOOSE && p.TextID != textId
                            && SharedUtils.SafeEquals(answerText, p.AnswerText));

                    if (source != null)
                        break;
                }
            }

            Parent.FormController.JumpToIndex(currentIndex);

            return source;
        }

        protected override void UpdateBinaryUI()
        {
            VView.Image.UpdateUI();
        }

        public override void RefreshWidget(FormElementStateChange changeFlag)
        {
            base.RefreshWidget(changeFlag);

            if (changeFlag == FormElementStateChange.ANSWER_CHANGED)
            {
                // Answer changes that this widget caused itself are ignored.
                if (IgnoreDataChange)
                    return;

                // When this answer is an image-capture, it was changed as a result
                // of device capturing a new image, and this is the only thing
                // that will update the UI.

                if (Model.AnswerText.HasValue() && Model.AnswerText.Contains("|"))
                {
                    var binAndGeo = Model.AnswerText.Split('|');
                    _binaryName = binAndGeo[0];
                    _geoData = binAndGeo[1];
                }
                else
                {
                    // If the file name was changed - probably when navigating to another sibling
                    // node, then remove the original file.
                    if (CopyOnEdit && Model.mTreeElement.DynamicSource.HasValue() && _binaryName != Model.AnswerText)
                        DeleteBinary();

                    _binaryName = Model.AnswerText;
                }
                // A save of the current screen is passed to the scheduler, which chooses between
                // scheduling the dynamic image refresh and running it now.
                DynamicImageScheduler?.ScheduleOrRunNow(Parent.IsSavingCurrentScreen);
                VView.UpdateUI();
            }
        }

        public override IAnswerData GetAnswer()
        {
            StringData data = null; // NO ANSWER

            // No answer is given when there is no file name or the file no longer exists.
            // Otherwise the answer is the name, or "name|geo" when geo is included and known.
            if (_binaryName.HasValue() && AppConfig.FileSystem.FileExists(BinaryPath))
            {
                data = new StringData(_binaryName);

                if (IncludeGeo && _geoData.HasValue())
                    data = new StringData(_binaryName + "|" + _geoData);

                // Whitespace is cropped from the stored file in place, only once after each sketch
                // edit.
                if (_cropWhiteSpace)
                {
                    VirtualUI.D.CropImageWhiteSpace(BinaryPath);
                    _cropWhiteSpace = false;
                }
            }

            return data;
        }

        public override void ClearAnswer()
        {
            _geoData = null;
            // Drops the link to a shared source file, so the next edit is treated as a first edit
            // again.
            if (CopyOnEdit)
                Model.mTreeElement.DynamicSource = null;
            _cropWhiteSpace = false;
            base.ClearAnswer();
        }

        public override void SetBinaryData(string result)
        {
            // A null or empty result skips the size check and clears the file through SetFile. A
            // file that is too large leaves the current image as it was.
            if (result.HasValue())
            {
                MethodResult ret = IsFileTooLarge(result);
                if (ret.Failed)
                {
                    Parent.ShowAlert(ret.Message.ToString());
                    IsWaitingForData = false;
                    return;
                }
            }

            SetFile(result);
            IsWaitingForData = false;

            // Geo is always reset. It is then re-read from the stored image's GPS data, so the
            // answer only carries a location that the image itself holds.
            _geoData = null;
            if (IncludeGeo && BinaryPath.HasValue() && AppConfig.FileSystem.FileExists(BinaryPath))
            {
                GeoPosition geo = AppConfig.Geo.GetGpsDataFromImage(BinaryPath);
                if (geo != null)
                    _geoData = geo.ToDataString();
            }

            // Forcing the trigger raises the change even when the stored name looks unchanged.
            HandleAnswerChangedOnBgWorker(updateUI: true, forceTrigger: true);
        }

        protected override void SetFile(string filePath)
        {
            // Without copyOnEdit the previous file always belongs to this widget and is deleted.
            // With copyOnEdit it may be shared with another question, so it is deleted only when
            // DeleteSourceFile is set.
            if (_binaryName != null && !CopyOnEdit)
                DeleteBinary();

            if (_binaryName != null && CopyOnEdit && DeleteSourceFile)
                DeleteBinary();

            if (filePath == null)
            {
                _binaryName = null;
            }
            else
            {
                string extension = Path.GetExtension(filePath);

                DateTime fileNameDateTime = CoreTime.Now;
                if (EvaluationContext.HasHotData(HotDataType.ImgDate))
                    fileNameDateTime = (DateTime)EvaluationContext.GetHotData(HotDataType.ImgDate);

                // The name is the date and time down to the second, then six fractional-second
                // digits: 18 digits followed by the source extension, such as ".jpg". When ImgDate
                // hot data exists it is used instead of the current time.
                _binaryName = fileNameDateTime.ToString("yyMMddHHmmssffffff") + extension;

                string newFilePath = BinaryPath;

                AppConfig.FileSystem.FileCopy(filePath, newFilePath);

                if (DeleteSourceFile)
                    AppConfig.FileSystem.FileDelete(filePath);

                // Only camera captures are copied to the gallery. The flag is reset below, so
                // later calls start without it.
                if (_isCapture && CopyToGallery)
                    VirtualUI.D.CopyToGallery(Parent.Context, BinaryPath);
            }

            _isCapture = false;
        }

        public void FetchAnswerFromTargetUrl()
        {
            if (!CaptureFromUrl)
                return;

            // Downloaded files can belong to the file loader, so they are copied without being
            // deleted.
            DeleteSourceFile = false;

            string url = TargetUrl;

            try
            {
                // Data names in the target URL are replaced with values from the form at this
                // question's index.
                url = FormulaUtils.ReplaceDataNames(Parent.FormController.FormDef, url, Model.FormIndex, false);

                // RequestFilePath returns a path or a status straight away. When the download
                // ends, the callback queues the final path on the background worker and skips it
                // if the widget's model has gone.
                string fileUri = FileLoader.RequestFilePath(url, (path, uri) =>
                {
                    Parent?.BgWorker.Queue(() =>
                    {
                        if (Model == null)
                            return;

                        HandleImagePath(path);
                    });
                }, allowRetryOnFailure: true, noCache: true);

                HandleImagePath(fileUri);
            }
            catch (Exception ex)
            {
                // The resolved URL is attached to the exception before logging, which helps when
                // tracing the failure.
                ex.Data["TargetUrl"] = url;
                AppConfig.Logger.Error("BinaryWidget.FetchAnswerFromUrl", ex);
                Parent.ShowAlert(VirtualUI.T.CouldNotCaptureImage);
            }
        }

        private void HandleImagePath(string path)
        {
            // "FAILED" clears the loading icon and alerts the user. "DOWNLOADING" shows the
            // loading icon and clears the current file. Any other value is a real path: it is
            // resized to the form's image size and then stored.
            if (path == "FAILED")
            {
                Icon = null;
                VView.UpdateUI();
                Parent.ShowAlert(VirtualUI.T.CouldNotCaptureImage);
            }
            else if (path == "DOWNLOADING")
            {
                Icon = SystemIcon.Loading.ToString();
                // Clear the field
                SetBinaryData(null);
            }
            else
            {
                VirtualUI.D.ResizeImageFile(path, Parent.ImgResizeTo);
                Icon = null;
                SetBinaryData(path);
            }
        }
    }
}
