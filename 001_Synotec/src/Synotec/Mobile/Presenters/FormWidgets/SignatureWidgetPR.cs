/*
 * Runs a signature form widget. Strokes on the canvas are saved into this widget's own timestamped
 * PNG, and a background scheduler batches the updates so each pause produces one
 * HandleDrawingUpdated call. That call records the file as the answer and, when a template or
 * formula attribute is set, watermarks it once. When the answer is a dynamic image,
 * FetchDynamicImage uses the local file or asks FileLoader to download it. In that case the canvas
 * is read-only and SetBinaryData copies the file into the widget's own path. GetAnswer crops
 * whitespace from the image each time the answer is read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using NRosa.Core.Model;
using NRosa.Core.Model.Data;
using NRosa.Form.Api;
using Synotec.Mobile.Pages.FormWidgets;
using Synotec.Common;
using Synotec.Common.ServiceModel.Screens;
using Synotec.Common.Utils;
using Synotec.Mobile.Abstraction;
using Synotec.Mobile.UI;
using Synotec.Mobile.Workers;

namespace Synotec.Mobile.Presenters.FormWidgets
{
    public class SignatureWidgetPR : DynamicImageWidgetPR<SignatureVWidget>
    {
        /// <summary>
        /// Debounces canvas changes into HandleDrawingUpdated. It is null when the parent or its
        /// BgWorker is missing, which is why every use goes through ?.
        /// </summary>
        private BackgroundScheduler _drawingUpdatedScheduler;
        /// <summary>
        /// Set by the canvas callback and cleared in HandleDrawingUpdated's finally block. While it
        /// is true, SetBinaryData passes false to HandleAnswerChangedOnBgWorker and GetAnswer skips
        /// cropping.
        /// </summary>
        private bool _isHandleDrawingUpdated = false;
        /// <summary>
        /// Set when a pending download's path contains "Files/Temp/contactlessSignature_", so
        /// GetAnswer watermarks that file once. FetchDynamicImage resets it.
        /// </summary>
        private bool _contactlessFetch = false;
        /// <summary>
        /// Keeps the watermark to one application per answer. ClearAnswer and a fetch after a
        /// contactless download reset it.
        /// </summary>
        private bool _watermarked = false;
        
        protected string SignatureColor
        {
            get
            {
                // Falls back to black when the attribute is absent, and gives null when Model is
                // null.
                return Model?.GetColorHexFromAttribute("signatureColor", "#000000");
            }
        }

        public SignatureWidgetPR(FormEntryPrompt model, FormPR parent) : base(model, parent)
        {
            // Name is DataName, then a twelve-digit UTC stamp, then ".png". For example "sig"
            // becomes "sig" + 12 digits + ".png", so each widget instance writes its own file.
            SignatureFileName = model.DataName + CoreTime.UtcNow.ToString("yyMMddHHmmss") + ".png";
            SignatureFilePath = System.IO.Path.Combine(Parent.FormEntry.DataDirectory, SignatureFileName);
            // An answer file that already exists makes the canvas read-only from the start.
            SignatureImageReadOnly = BinaryPath.HasValue() && AppConfig.FileSystem.FileExists(BinaryPath);
            _drawingUpdatedScheduler = Parent?.BgWorker?.GetScheduler(HandleDrawingUpdated, 500);
        }

        protected override void InitialiseView()
        {
            base.InitialiseView();
            string signatureColor = SignatureColor;
            string setSignatureFileName = SignatureFilePath;
            // The canvas shows only when the widget is editable, no fetched or existing image is
            // locked, and no loading or not-found icon is displayed. The drawing callback only
            // raises the flag and schedules work, so a burst of strokes leads to one update.
            VView.SignatureCanvas.Set(visibleFn:v => !Model.IsReadOnly && !SignatureImageReadOnly && !Icon.HasValue(),
                drawBgPathFn: v => BinaryPath,
                iconFn: v => Icon,
                strokeColor: signatureColor,
                drawingUpdated: v =>
                {
                    if (Model == null) return;
                    _isHandleDrawingUpdated = true;
                    _drawingUpdatedScheduler?.Schedule();
                    return;
                },
                saveFilePathOnDrawingUpdated: setSignatureFileName);
            // Loads the stored image only for dynamic answers that already have a binary path.
            if (IsDynamicImage && SignatureImageVisible) FetchDynamicImage();
        }

        /// <summary>
        /// Keeps a flow layout when the base asks for it, and uses horizontal otherwise.
        /// </summary>
        protected override WidgetDisplayType DisplayType =>
            base.DisplayType == WidgetDisplayType.FlowLayout ? WidgetDisplayType.FlowLayout : WidgetDisplayType.Horizontal;

        /// <summary>
        /// Clearing is blocked while a loading icon is shown. It is allowed when there is no icon
        /// or the not-found icon is shown.
        /// </summary>
        protected override bool CanClear => !IsReadOnly && (Icon == SystemIcon.NotFound.ToString() || string.IsNullOrEmpty(Icon));

        protected override bool IsDynamicImage => !CaptureFromUrl;

        public bool SignatureImageVisible => BinaryPath.HasValue();
        public bool SignatureImageReadOnly { get; set; }

        public string SignatureFileName { get; set; }

        public string SignatureFilePath { get; set; }

        /// <summary>
        /// These are the same two attributes that GenWatermark's TextFn evaluates, with the
        /// template taking priority.
        /// </summary>
        public bool ApplyWatermark => Model.FormElement.GetAttributeValue("templateValue").HasValue() || Model.FormElement.GetAttributeValue("formulaValue").HasValue();

        public string WatermarkBgColor => Model.FormElement.GetAttributeValue("watermarkBgColor");

        /// <summary>
        /// Uses a default style when the JSON attribute gives null.
        /// </summary>
        public ScreenDesignFontStyle WatermarkStyle  => Model.FormElement.FromJsonAttribute<ScreenDesignFontStyle>("watermarkStyle") ?? new ScreenDesignFontStyle();

        public ScreenDesignAlignment WatermarkAlignment => Model.FormElement.GetAttributeValueEnum<ScreenDesignAlignment>("watermarkAlignment");

        public bool EnableWatermarkStrokeOutline
        {
            get
            {
                // Falls back to false when the attribute does not convert to a bool.
                return Model.FormElement.GetAttributeValue("enableWatermarkStrokeOutline").ToBoolOrNull() ?? false;
            }
        }

        void HandleDrawingUpdated()
        {
            try
            {
                if (Model == null) return;
                // This sets the global binaryName variable, so it may be out of sync with the actual file
                SetBinaryData(SignatureFileName);
                if (ApplyWatermark && !_watermarked)
                {
                    _watermarked = true;
                    ImageWatermarker imgWatermarker = GenWatermark();
                    // Watermarks the canvas background file. The second argument is true on every
                    // OS except Windows.
                    imgWatermarker.ApplyToFile(VView.SignatureCanvas.DrawBgPath, AppConfig.DeviceInfo.OS != DeviceOS.Windows, false);
                    imgWatermarker.ClearInstance();
                    VView.UpdateUI();
                }
            }
            finally
            {
                // Resets in finally so that an exception cannot leave GetAnswer permanently
                // skipping its crop.
                _isHandleDrawingUpdated = false;
            }
        }

        protected override void UpdateBinaryUI()
        {
            // Only the canvas is refreshed, and only when no image path is set.
            if (!BinaryPath.HasValue()) VView.SignatureCanvas.UpdateUI();
        }

        public override void ClearAnswer()
        {
            // Cancels a pending drawing update so it cannot set the answer again after the clear.
            _drawingUpdatedScheduler?.Cancel();
            SignatureImageReadOnly = false;
            Icon = null;
            if (IsVisible(VView))
                VView.SignatureCanvas.Clear(true);
            VView.SignatureCanvas.DrawBgPath = null;
            // Resets the background to white and removes the background image path before the base
            // clears the answer.
            VView.SignatureCanvas.BgColor = "#FFFFFF";
            // Lets the next signature be watermarked again.
            if (ApplyWatermark) _watermarked = false;
            base.ClearAnswer();
        }

        public override void SetBinaryData(string result)
        {
            // Assigning the same name again does nothing, so repeated drawing updates do not raise
            // repeated answer changes.
            if (Parent == null || result == _binaryName) return;
            if (result != SignatureFileName && AppConfig.FileSystem.FileExists(result))
            {
                // Someone is loading a file into the signature, so we need to overwrite the existing file
                AppConfig.FileSystem.FileCopy(result, SignatureFilePath);
                // After the copy the answer always names the widget's own file. A downloaded
                // "x.png" becomes a copy at SignatureFilePath.
                result = SignatureFileName;
            }
            _binaryName = result;
            HandleAnswerChangedOnBgWorker(!_isHandleDrawingUpdated);
        }

        public override IAnswerData GetAnswer()
        {
            // Skipped while a drawing update is running. A contactless download is watermarked
            // here once, then every read crops the file.
            if (!_isHandleDrawingUpdated && AppConfig.FileSystem.FileExists(BinaryPath))
            {
                if (_contactlessFetch && ApplyWatermark && !_watermarked)
                {
                    _watermarked = true;
                    ImageWatermarker imgWatermarker = GenWatermark();
                    imgWatermarker.ApplyToFile(BinaryPath, AppConfig.DeviceInfo.OS != DeviceOS.Windows, false);
                    imgWatermarker.ClearInstance();
                }
                VirtualUI.D.CropImageWhiteSpace(BinaryPath);
            }
            return base.GetAnswer();
        }

        protected override void FetchDynamicImage()
        {
            Icon = null;
            DeleteSourceFile = false;

            // An empty answer clears the widget instead of fetching.
            if (!Model.AnswerText.HasValue())
            {
                ClearAnswer();
                return;
            }
            
            if (_contactlessFetch)
            {
                _watermarked = false;
                _contactlessFetch = false;
            }

            // The answer text is used directly as the binary name, and BinaryPath is derived from
            // it.
            _binaryName = Model.AnswerText;
            
            if (AppConfig.FileSystem.FileExists(BinaryPath))
            {
                VView.UpdateUI();
                return;
            }
            
            // The result is "FAILED", "DOWNLOADING" or a local path. The callback runs on the
            // background worker and is dropped if Model is gone or the name changed, so a stale
            // download cannot replace a newer answer.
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
                        Icon = null;
                        SignatureImageReadOnly = true;
                        // Resizes the file to the parent's size before SetBinaryData copies it
                        // into SignatureFilePath.
                        VirtualUI.D.ResizeImageFile(path, Parent.ImgResizeTo);
                        SetBinaryData(path);
                    });
                });
            if (setBinaryPath == "FAILED")
            {
                ShowNotFoundImage();
                return;
            }

            if (setBinaryPath == "DOWNLOADING")
            {
                Icon = SystemIcon.Loading.ToString();
                // Records whether this pending download is a contactless signature, so that
                // GetAnswer watermarks it.
                _contactlessFetch = BinaryPath.Contains("Files/Temp/contactlessSignature_");
                VView.UpdateUI();
                return;
            }
            // The file was available immediately, so it is locked and set as the answer.
            SignatureImageReadOnly = true;
            SetBinaryData(setBinaryPath);
        }

    private void HandleDynamicImageTimerElapsed(object sender, System.Timers.ElapsedEventArgs e)
    {
        // Re-runs the fetch whenever the timer elapses.
        FetchDynamicImage();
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
            // After a binary change a dynamic image becomes read-only. The fetch runs at once when
            // the parent is saving the current screen, and is scheduled otherwise.
            SignatureImageReadOnly = IsDynamicImage;
            DynamicImageScheduler?.ScheduleOrRunNow(Parent.IsSavingCurrentScreen);
            VView.UpdateUI();
        }
    }

        ImageWatermarker GenWatermark()
        {
            // The text is evaluated lazily when the watermark is drawn, and the template attribute
            // wins over the formula. An XPath error shows an alert and produces empty text.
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
