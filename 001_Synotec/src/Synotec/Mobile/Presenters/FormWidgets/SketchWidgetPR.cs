/*
 * Runs a sketch form widget. It shows the answer image, or a background image when there is no
 * answer image, and opens the sketch capture screen when the widget is tapped. The constructor and
 * Initialise drop names whose files are missing and keep only the part of the answer before '|'.
 * FetchDynamicImage downloads the answer image when it is not present locally. Before every edit,
 * ImageTapped moves the current image to a freshly timestamped name and can watermark it once.
 * GetAnswer returns the name only while its file exists.
 */
using System;
using System.IO;
using NRosa.Core.Model;
using NRosa.Core.Model.Data;
using NRosa.Form.Api;
using ServiceStack;
using Synotec.Mobile.Pages.FormWidgets;
using Synotec.Common;
using Synotec.Common.ServiceModel.Screens;
using Synotec.Common.Utils;
using Synotec.Mobile.Abstraction;
using Synotec.Mobile.UI;
using Synotec.Mobile.Workers;

namespace Synotec.Mobile.Presenters.FormWidgets
{
    public class SketchWidgetPR : DynamicImageWidgetPR<SketchVWidget>
    {
        /// <summary>
        /// Delay passed to the dynamic image scheduler when the bound binary changes.
        /// </summary>
        private const int DYNAMIC_IMAGE_DELAY_MS = 500;
        /// <summary>
        /// Limits the watermark to one application per answer. ClearAnswer resets it.
        /// </summary>
        bool _watermarked = false;

        public SketchWidgetPR(FormEntryPrompt model, FormPR parent) : base(model, parent)
        {
            if (!ImageVisible) return;
            // If the file is missing, a dynamic binary name is kept so it can still be fetched,
            // and the background name is always dropped.
            if (!AppConfig.FileSystem.FileExists(ImagePath(null)))
            {
                AppConfig.Logger.Debug("Expected sketch image to exist: " + _binaryName);
                if (!IsDynamicImage) _binaryName = null;
                _backgroundBinaryName = null;
            }
        }

        protected override void InitialiseView()
        {
            base.InitialiseView();
            // The capture button shows only when nothing can be cleared, the widget is editable
            // and no image exists.
            VView.CaptureBtn.Set(size: ButtonSize,
                visibleFn:v=> !CanClear && !IsReadOnly && !ImageVisible,
                tapped: CaptureTapped);
            VView.Image.Set(
                pathFn: ImagePath,
                visibleFn: v=> ImageVisible || Icon.HasValue(),
                tapped:ImageTapped,
                isReadOnlyFn: v=>IsReadOnly,
                iconFn: v => Icon);
            // Shows the view-only hint or the edit hint, but only when a real image is displayed
            // rather than an icon.
            VView.InfoText.Set(
                textFn: v => IsReadOnly ? VirtualUI.T.TapOnImageHintViewOnly : VirtualUI.T.TapOnImageHint,
                visibleFn: v => ImageVisible && !Icon.HasValue()
            );
        }

        public override void Initialise()
        {
            base.Initialise();
            // An answer of "a.png|b" sets _binaryName to "a.png".
            if(Model.AnswerText.HasValue() && Model.AnswerText.Contains("|")) _binaryName = Model.AnswerText.Split('|')[0] ;
            if (ImageVisible) FetchDynamicImage();
        }

        /// <summary>
        /// Having a background image disables dynamic fetching.
        /// </summary>
        protected override bool IsDynamicImage => !CaptureFromUrl && _backgroundBinaryName.IsNullOrEmpty();

        bool ImageVisible => (BinaryPath.HasValue() || BackgroundBinaryPath.HasValue());
        /// <summary>
        /// BinaryPath wins, and BackgroundBinaryPath is the fallback.
        /// </summary>
        string ImagePath(VImage v) => BinaryPath ?? BackgroundBinaryPath;
        protected override void UpdateBinaryUI()
        {
            VView.Image.UpdateUI();
        }

        public bool ApplyWatermark => Model.FormElement.GetAttributeValue("templateValue").HasValue() || Model.FormElement.GetAttributeValue("formulaValue").HasValue();

        public string WatermarkBgColor => Model.FormElement.GetAttributeValue("watermarkBgColor");

        public ScreenDesignFontStyle WatermarkStyle => Model.FormElement.FromJsonAttribute<ScreenDesignFontStyle>("watermarkStyle") ?? new ScreenDesignFontStyle();

        public ScreenDesignAlignment WatermarkAlignment => Model.FormElement.GetAttributeValueEnum<ScreenDesignAlignment>("watermarkAlignment");

        public bool EnableWatermarkStrokeOutline
        {
            get
            {
                return Model.FormElement.GetAttributeValue("enableWatermarkStrokeOutline").ToBoolOrNull() ?? false;
            }
        }

        void CaptureTapped()
        {
            // Stays true after navigating, and is reset here only when navigation fails.
            IsWaitingForData = true;
            string capturePath = AppConfig.TempImageCapturePath;
            if (ApplyWatermark && !_watermarked)
            {
                _watermarked = true;

                string postExt = Path.GetExtension(capturePath);
                // Built from the temp capture file name, then "Sketch", then an 18-digit UTC
                // stamp, then the extension. For example "cap.jpg" becomes "cap.jpgSketch" + 18
                // digits + ".jpg", placed in the data directory.
                string postFileName = Path.GetFileName(capturePath) + "Sketch" + CoreTime.UtcNow.ToString("yyMMddHHmmssffffff") +  postExt;
                var postPath = Path.Combine(Parent.FormEntry.DataDirectory, Path.GetFileName(postFileName));
                
                ImageWatermarker imgWatermarker = GenWatermark();
                // Unlike the other calls, this one passes true as the third argument. The
                // resulting file replaces capturePath for the capture screen.
                imgWatermarker.ApplyToFile(postPath, AppConfig.DeviceInfo.OS != DeviceOS.Windows, true);
                imgWatermarker.ClearInstance();
                capturePath = postPath;
            }
            AppConfig.Navigation.Navigate(NavigateRequest.To(AppView.SketchCapture, this, capturePath), (result => {
                if (result.Failed)
                {
                    Parent.ShowAlert(VirtualUI.T.CouldNotCaptureImage);
                    IsWaitingForData = false;
                }
            }));
        }

    protected override void FetchDynamicImage()
    {
        // Sketch image placeholder
        Icon = null;
        DeleteSourceFile = false;

        // A local answer or background file only needs a UI refresh.
        if (AppConfig.FileSystem.FileExists(ImagePath(null)))
        {
            VView.UpdateUI();
            return;
        }
        // With neither name set, the answer is cleared through SetBinaryData(null).
        if (_binaryName.IsNullOrEmpty() && _backgroundBinaryName.IsNullOrEmpty())
        {
            SetBinaryData(null);
            return;
        }
            
        // Only _binaryName is requested. The callback drops the result if Model is gone or the
        // name has changed since the request.
        string setBinaryPath = FileLoader.RequestFilePath(_binaryName, (path, uri) =>
        {
            Parent?.BgWorker.Queue(() =>
            {
                if (Model == null) return;
                if (_binaryName != uri) return;
                if (path == "FAILED")
                {
                    ShowNotFoundImage();
                    return;
                }
                // Resizes to the parent's size before setting the answer.
                VirtualUI.D.ResizeImageFile(path, Parent.ImgResizeTo);
                Icon = null;
                SetBinaryData(path);
            });
        });
        // "FAILED" shows the not-found image, "DOWNLOADING" shows a loading icon until the
        // callback runs, and any other value is a ready local path.
        if (setBinaryPath == "FAILED")
        {
            ShowNotFoundImage();
            return;
        }
        if (setBinaryPath == "DOWNLOADING")
        {
            // Sketch image placeholder
            Icon = SystemIcon.Loading.ToString();
            VView.UpdateUI();
            return;
        }
        Icon = null;
        SetBinaryData(setBinaryPath);
    }

    void ImageTapped()
        {
            // Taps are ignored while a loading or not-found icon is shown.
            if (Icon.HasValue())
                return;
            
            // 1. When view mode, display image
            if (IsReadOnly)
            {
                // In read-only mode the image is only displayed, using the answer file when there
                // is one and the background otherwise.
                AppConfig.Navigation.Navigate(NavigateRequest.To(AppView.ImageDisplay, Model.LongText, BinaryPath.HasValue() ? BinaryPath : BackgroundBinaryPath), (result => {
                    if (result.Failed)
                    {
                        Parent.ShowAlert(VirtualUI.T.CouldNotDisplayImage);
                        IsWaitingForData = false;
                    }
                }));
                return;
            }

            IsWaitingForData = true;

            // On edit mode, we always download the file, whether the user changes it or keeps current file
            // The reason for this is the current binary name could become out of date when user cancels JIRA DEVOPS-922
            if (BinaryPath.HasValue())
            {
                // NOTE: local copy is the current image bytes + merged drawing, so there is no need to merge this time

                string fileExt = Path.GetExtension(BinaryPath);
                string directory = Path.GetDirectoryName(BinaryPath);
                // An 18-digit UTC stamp plus the old extension, so each edit gets a new name in
                // the same directory.
                string fileName = CoreTime.UtcNow.ToString("yyMMddHHmmssffffff") + fileExt;
                // Copy local image to sketch background file for displaying
                AppConfig.FileSystem.FileCopy(BinaryPath, directory + Path.DirectorySeparatorChar + fileName);
                // The original is deleted and _binaryName is renamed, so the edit works on the
                // copy.
                AppConfig.FileSystem.FileDelete(BinaryPath);
                _binaryName = fileName;
                if (ApplyWatermark && !_watermarked)
                {
                    _watermarked = true;
                    ImageWatermarker imgWatermarker = GenWatermark();
                    imgWatermarker.ApplyToFile(directory + Path.DirectorySeparatorChar + fileName, AppConfig.DeviceInfo.OS != DeviceOS.Windows, false);
                    imgWatermarker.ClearInstance();
                }
            }
            else if (BackgroundBinaryPath.HasValue())
            {
                string fileExt = Path.GetExtension(BackgroundBinaryPath);
                // With only a background, a new timestamped answer name is created and the
                // background is copied to it. BinaryPath then points at that copy.
                _binaryName = CoreTime.UtcNow.ToString("yyMMddHHmmssffffff") + fileExt;
                AppConfig.FileSystem.FileCopy(BackgroundBinaryPath, BinaryPath);
                if (ApplyWatermark && !_watermarked)
                {
                    _watermarked = true;
                    ImageWatermarker imgWatermarker = GenWatermark();
                    imgWatermarker.ApplyToFile(BinaryPath, AppConfig.DeviceInfo.OS != DeviceOS.Windows, false);
                    imgWatermarker.ClearInstance();
                }
            }

            // 2. Open sketch dialog
            // NOTE: SketchCaptureL form applies background after content is moved in for FE, different to what you'd expect
            AppConfig.Navigation.Navigate(NavigateRequest.To(AppView.SketchCapture, this, BinaryPath), (result => {
                if (result.Failed)
                {
                    Parent.ShowAlert(VirtualUI.T.CouldNotCaptureImage);
                    IsWaitingForData = false;
                }
            }));
        }

        public override IAnswerData GetAnswer()
        {
            StringData sData = null;
            // Returns null instead of the base answer when there is no name or its file is
            // missing.
            if (_binaryName.HasValue() && AppConfig.FileSystem.FileExists(BinaryPath))
            {
                sData = new StringData(_binaryName);
            }
            return sData;
        }

        public override void RefreshWidget(FormElementStateChange changeFlag)
        {
            base.RefreshWidget(changeFlag);
            // Only run for data change for the bound widget
            if (changeFlag == FormElementStateChange.Binary)
            {
                if (IgnoreDataChange)
                {
                    return;
                }
                // Uses the same '|' split as Initialise, and takes the whole answer text when
                // there is no '|'.
                _binaryName = Model.AnswerText.HasValue() && Model.AnswerText.Contains("|") ? Model.AnswerText.Split('|')[0] : Model.AnswerText;
                // Runs at once when the parent is saving the current screen, and otherwise is
                // scheduled with the delay.
                DynamicImageScheduler?.ScheduleOrRunNow(Parent.IsSavingCurrentScreen, DYNAMIC_IMAGE_DELAY_MS);
                VView.UpdateUI();
            }
        }

        public override void ClearAnswer()
        {
            // Lets the next image be watermarked again.
            if (ApplyWatermark) _watermarked = false;
            base.ClearAnswer();
        }
        
        ImageWatermarker GenWatermark()
        {
            // Same setup as the signature widget: the template attribute wins over the formula,
            // and an XPath error shows an alert and yields empty text.
            ImageWatermarker imgWatermarker = VirtualUI.D.GetWatermarker();
            imgWatermarker.Style = WatermarkStyle;
            imgWatermarker.BgColor = WatermarkBgColor;
            imgWatermarker.Alignment = WatermarkAlignment;
            imgWatermarker.EnableWatermarkStrokeOutline = EnableWatermarkStrokeOutline;
            imgWatermarker.TextFn = () =>
            {
                try
                {
                    string templateValue = Model?.FormElement?.GetAttributeValue("templateValue");
                    if (templateValue.HasValue())
                        return Model?.EvalText(templateValue);
                    string formulaValue = Model.FormElement.GetAttributeValue("formulaValue");
                    if (formulaValue.HasValue())
                        return Model.EvalFormula(formulaValue);
                    return String.Empty;
                }
                catch (NRosa.Xpath.XPathException e)
                {
                    Parent?.ShowAlert(e.Message);
                    return String.Empty;
                }
            };
            return imgWatermarker;
        }
    }
}
