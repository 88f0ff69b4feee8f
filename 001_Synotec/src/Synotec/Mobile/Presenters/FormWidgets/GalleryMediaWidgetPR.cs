/*
 * Runs a form widget that takes a photo with the camera or picks one from the device gallery,
 * copies it into the form's data directory under a time-based name, and stores the answer as that
 * file name, optionally followed by "|" and a location string. InitialiseView wires the buttons,
 * image and text views to the presenter's properties and tap handlers. The capture and choose
 * handlers first run the optional caption dialog, then set the image-date hot data and navigate to
 * a capture or select view. The chosen file comes back through SetBinaryData, which calls SetFile,
 * reads GPS data from the image and reports the answer change. Initialise and RefreshWidget split
 * the stored answer back into _binaryName and _geoData, and GetAnswer joins them again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Synotec.Common;
using Synotec.Common.ServiceModel.Screens;
using Synotec.Common.Utils;
using Synotec.Mobile.Abstraction;
using Synotec.Mobile.Models;
using Synotec.Mobile.Pages.FormWidgets;
using Synotec.Mobile.UI;
using NRosa.Core.Model;
using NRosa.Core.Model.Condition;
using NRosa.Core.Model.Data;
using NRosa.Core.Model.Instance;
using NRosa.Form.Api;
using NRosa.Xpath;
using ServiceStack;
using static Synotec.Mobile.UI.VirtualUI;

namespace Synotec.Mobile.Presenters.FormWidgets
{
    public class GalleryMediaWidgetPR:DynamicImageWidgetPR<GalleryMediaVWidget>
    {

        /// <summary>
        /// Location text stored after the "|" in the answer, or null when there is none;
        /// SetBinaryData rebuilds it from the image's GPS data, and ClearAnswer clears it.
        /// </summary>
        private string _geoData;
        /// <summary>
        /// Set when the image is opened for sketch editing; the next GetAnswer that finds the file
        /// crops its white space once and resets the flag.
        /// </summary>
        private bool _cropWhiteSpace;


        public GalleryMediaWidgetPR(FormEntryPrompt model, FormPR parent) : base(model, parent)
        {
        }

        protected override void InitialiseView()
        {
            base.InitialiseView();

            // The capture button shows only while there is no answer and the widget is editable;
            // the label depends on the display type.
            VView.CaptureBtn.Set(DisplayType==WidgetDisplayType.Standard?T.Capture:T.CaptureImage, size:ButtonSize,
                visibleFn: v=> !Model.AnswerText.HasValue() && !IsReadOnly,
                tapped: CaptureTapped);

            // Same rule as capture, and also hidden when ForceCapture is set.
            VView.ChooseBtn.Set(DisplayType==WidgetDisplayType.Standard?T.Choose:T.ChooseImage, size: ButtonSize, 
                visibleFn:v=> !ForceCapture && !Model.AnswerText.HasValue() && !IsReadOnly,
                tapped: ChooseTapped);

            VView.Image.Set(tapped: ImageTapped, visibleFn: v=> ImageVisible || Icon.HasValue(),
                pathFn: v=> BinaryPath, 
                isReadOnlyFn:v=> IsReadOnly,
                iconFn: v=> Icon);

			// Both texts need a file path; the hint is also hidden while an icon is shown, and the
			// location text also needs location data.
			VView.InfoText.Set( textFn: GetInfoText, visibleFn: v=> Model != null && BinaryPath.HasValue() && !Icon.HasValue());
			VView.GeoText.Set(textFn: GetGeoText, visibleFn: v => Model != null && BinaryPath.HasValue() && _geoData.HasValue(), tapped: GeoTextTapped);

		}

        public override void Initialise()
        {
            base.Initialise();

            // An answer such as "name.jpg|geo" splits into the file name at index 0 and the
            // location at index 1, and any further parts are ignored; without a "|", _binaryName
            // keeps what the base class set.
            if (Model.AnswerText.HasValue() && Model.AnswerText.Contains("|"))
            {
                var parts = Model.AnswerText.Split('|');
                _binaryName = parts[0];
                _geoData = parts[1];
            }
            if (IsDynamicImage && ImageVisible)
                FetchDynamicImage();
        }

        /// <summary>
        /// A full web address parses as absolute and marks the image as dynamic, while a bare file
        /// name such as img.jpg does not.
        /// </summary>
        protected override bool IsDynamicImage => Uri.TryCreate(Model?.AnswerText, UriKind.Absolute ,out _);

        public bool FastAcquisition => @Model?.ParentTableOrGallery?.GetAttributeValueBool("fastAcquisition") ?? false;

		public int GeoAccuracy{
            get
            {
                // Defaults to 10 when the attribute is absent; a present but non-numeric value
                // makes int.TryParse leave 0.
                var accuracy = 10;
                if (Model.ParentTableOrGallery.Attributes.ContainsKey("accuracy"))
                    int.TryParse(Model.ParentTableOrGallery.Attributes["accuracy"], out accuracy);

                return accuracy;
            }
        }

        private string OverlayGeo => Model.FormElement.GetAttributeValue("overlayGeo");
		
        public string WatermarkBgColor => Model.ParentTableOrGallery.GetAttributeValue("watermarkBgColor")??"transparent";

        public ScreenDesignFontStyle WatermarkStyle => Model.ParentTableOrGallery.FromJsonAttribute<ScreenDesignFontStyle>("watermarkStyle") ?? new ScreenDesignFontStyle();

        public ScreenDesignAlignment WatermarkAlignment => 
            Model.ParentTableOrGallery.GetAttributeValueEnum("watermarkAlignment", ScreenDesignAlignment.TopLeft);

        public bool EnableWatermarkStrokeOutline => Model.FormElement.GetAttributeValue("enableWatermarkStrokeOutline").ToBoolOrNull() ?? false;
		public string CaptionDataName => Model.ParentTableOrGallery.GetAttributeValue("captionDataName")??string.Empty;
        /// <summary>
        /// CaptionDataName is never null because of the ?? above, so the popup depends only on
        /// whether the trimmed name has text; a name of only spaces turns it off.
        /// </summary>
        public bool ShowCaptionPopup => CaptionDataName?.Trim().HasValue() ?? false;


        public override bool CopyToGallery => Model.ParentTableOrGallery.GetAttributeValue("gallerySave").ToBoolOrNull() ?? false;


        /// <summary>
        /// Either attribute turns the watermark on; in the watermark text the template is used
        /// before the formula.
        /// </summary>
        public bool ApplyWatermark => @Model.ParentTableOrGallery.GetAttributeValue("templateValue").HasValue() ||
                                      Model.ParentTableOrGallery.GetAttributeValue("formulaValue").HasValue();

        public bool ImageVisible => Model != null && BinaryPath.HasValue();

        public GeoMapType MapDisplayType => Model.FormElement.GetAttributeValueEnum("displayKind", GeoMapType.Standard);

        private string MapTileSourceUrl
        {
            get
            {
                // A tile source applies only to the Custom map type; an empty attribute falls back
                // to the app-wide maps address.
                if (MapDisplayType != GeoMapType.Custom)
                    return null;
                var url = Model.FormElement.GetAttributeValue("mapTileSourceUrl");
                if(!url.HasValue())
                    return AppConfig.Provider.GlobalAppMapsUrl;
                return url;
            }
        }

        private string GetInfoText(VTextControl v)
        {
            // Empty while hidden; the view-only hint is used when the widget is not enabled.
            if (!VView.InfoText.Visible) 
                return string.Empty;

            if(!IsEnabled(null))
                return T.TapOnImageHintViewOnly;

            return T.TapOnImageHint;
        }

        private string GetGeoText(VTextControl v)
        {
            if (!VView.GeoText.Visible)
                return string.Empty;
            // An unparsable location string yields null and so an empty label.
            var geoPos = GeoUtils.ToGeoPosition(_geoData);
			return geoPos?.GetDisplayText(D.IsWide, P.MeasurementType) ?? string.Empty;
        }

		
		
        /// <summary>
        /// With no caption data name the callback runs at once. Otherwise the dialog is shown, and
        /// its handler runs the callback for whichever option is chosen.
        /// </summary>
        private void HandleCaptionPopup(Action callBack)
        {
            if (!ShowCaptionPopup)
            {
                callBack?.Invoke();
                return;
            }
            
            Parent.Page.InputDialog.Title = T.Caption;
            Parent.Page.InputDialog.Message = T.EnterCaption;
            Parent.Page.InputDialog.Option1 = T.Ok;
            Parent.Page.InputDialog.Option2 = T.Cancel;
            Parent.Page.InputDialog.HintText = T.TextHint;
            // The dialog is shared with the table cell editor, so its field type and length limit
            // are cleared here.
            Parent.Page.InputDialog.fieldType = VInputDialogBox.FieldType.String;
            Parent.Page.InputDialog.MaxInputLength = 0;
            Parent.Page.InputDialog.OptionSelected = optResult =>
            {
                // The caption goes into the sibling element with the configured name; if none
                // exists, nothing is stored but the callback still runs.
                var captionEl = Model.mTreeElement.Parent.GetChildrenWithName(CaptionDataName).FirstOrDefault();
                if (captionEl != null)
                {
                    captionEl.SetValue(new StringData(optResult?.Input??string.Empty));
                    // Fires the form's triggerables so values that depend on the caption are
                    // recalculated.
                    Parent.FormController.FormDef.TriggerTriggerables(captionEl.GetRef());
                }
                callBack?.Invoke();
            };
            Parent.Page.InputDialog.Show();
        }



		public void CaptureTapped()
		{
            HandleCaptionPopup(()=>
            {
                // A capture deletes its source file after SetFile copies it, and _isCapture lets
                // SetFile copy the result to the device gallery.
                IsWaitingForData = true;
                DeleteSourceFile = true;
                _isCapture = true;
                
                
                var navParams = new List<object>();

				// Without GPS the capture stops before navigating and clears the waiting flag.
				// Otherwise location capture starts now; FastAcquisition flips the two mode flags
				// passed to it.
				if (IncludeGeo)
				{
                    if (!AppConfig.Geo.HasGPS)
                    {
                        Parent.ShowAlert(T.EnableGPS);
                        IsWaitingForData = false;
                        return;
                    }

                    var fastSearchMode = FastAcquisition;
                    AppConfig.Geo.CaptureLocation(null, 30, GeoAccuracy, !fastSearchMode, true, fastSearchMode);
				}

                try
                {
                    string filePath = AppConfig.TempImageCapturePath;
                    // The basic camera gets the model's media file path, or null when no name is
                    // set, plus SetBinaryData as its result callback, the resize setting, the geo
                    // flag and the scaling function. The external camera gets the temp capture
                    // path and the geo flag.
                    if (AppConfig.User.BasicCamera)
                    {
                        filePath = Model.MediaFileName.HasValue()
                            ? Path.Combine(Parent.Model.DataDirectory, Model.MediaFileName)
                            : null;
                        navParams.Clear();
                        navParams.AddRange(new object[]
                        {
                            (Action<string>) SetBinaryData, filePath, Parent.ImgResizeTo,
                            IncludeGeo, (Action<string, GeoPosition, int>)D.ScaleImageAndAddMetaData
                        });
                    }
                    else
                    {
                        navParams.AddRange(new object[] {filePath, IncludeGeo});
                    }

                    // The capture time is stored as ImgDate hot data, which SetFile later uses to
                    // name the copied file.
                    EvaluationContext.InitHotData(Model.DataName);
                    EvaluationContext.SetHotData(HotDataType.ImgDate, CoreTime.Now);

                    if(ApplyWatermark)
                        navParams.AddRange(GenWatermarkParams());

                }
                catch (XPathException xPathException)
                {
                    AppConfig.Geo.RaiseLocationCapturedAndStop();
                    Parent.ShowAlert(xPathException.Message);
                    IsWaitingForData = false;
                    return;
                }

				if (AppConfig.User.BasicCamera)
                {
                    // If navigation fails, location capture is stopped and the widget stops
                    // waiting for data.
                    AppConfig.Navigation.Navigate(NavigateRequest.To(AppView.ImageCapture, navParams.ToArray()), result =>
                    {
                        if (result.Failed)
                        {
                            AppConfig.Geo.RaiseLocationCapturedAndStop();
                            Parent.ShowAlert(T.CouldNotCaptureImage);
                            IsWaitingForData = false;
                        }
                    });
                }
                else
                {
                    AppConfig.Navigation.Navigate(NavigateRequest.To(AppView.ExtImageCapture, navParams.ToArray()), result =>
                    {
                        if (result.Failed)
                        {
                            AppConfig.Geo.RaiseLocationCapturedAndStop();
                            Parent.ShowAlert(T.CouldNotCaptureImage);
                            IsWaitingForData = false;
                        }
                    });
                }
            });
        }
        

        /// <summary>
        /// Returns an empty array when no watermark applies, so callers can append the result
        /// without checking. The text function runs later, when the watermark is drawn, and trying
        /// the template before the formula; an XPath error shows an alert and gives empty text.
        /// </summary>
        private object[] GenWatermarkParams()
        {
            if (!ApplyWatermark)
                return new object[0];

            var watermarker = D.GetWatermarker();
            watermarker.BgColor = WatermarkBgColor;
            watermarker.Style = this.WatermarkStyle;
            watermarker.Alignment = WatermarkAlignment;
            watermarker.EnableWatermarkStrokeOutline = EnableWatermarkStrokeOutline;
            watermarker.TextFn = () =>
            {
                try
                {
                    var templ = Model.ParentTableOrGallery.GetAttributeValue("templateValue");
                    if (templ.HasValue())
                        return Model.EvalText(templ);

                    var formula = Model.ParentTableOrGallery.GetAttributeValue("formulaValue");
                    if(formula.HasValue())
                        return Model.EvalFormula(formula);

                    return string.Empty;
                }
                catch (XPathException xPathException)
                {
                    Parent.ShowAlert(xPathException.Message);
                    return string.Empty;
                }
            };

            return new object[]{watermarker};
        }

        public void ChooseTapped()
		{
            HandleCaptionPopup(()=>
            {
                // The picked file is left in place after copying, and _isCapture stays false so no
                // gallery copy is made.
                IsWaitingForData = true;
                DeleteSourceFile = false;
                _isCapture = false;

                var navParams = new List<object>();

                try
                {
                    EvaluationContext.InitHotData(Model.DataName);
                    EvaluationContext.SetHotData(HotDataType.ImgDate, CoreTime.Now);
                    
                    // Appended without a check because GenWatermarkParams returns an empty array
                    // when there is no watermark.
                    navParams.AddRange(GenWatermarkParams());
                }
                catch (XPathException xPathException)
                {
                    Parent.ShowAlert(xPathException.Message);
                    IsWaitingForData = false;
                    return;
                }
                
                AppConfig.Navigation.Navigate(NavigateRequest.To(AppView.ExtImageSelect, navParams.ToArray()),
                    result =>
                    {
                        // No location capture is started on this path, so a failure only shows an
                        // alert and clears the waiting flag.
                        if (result.Failed)
                        {
                            Parent.ShowAlert(T.CouldNotCaptureImage);
                            IsWaitingForData = false;
                        }
                    });
            });
        }

		public void ImageTapped()
		{
            // Taps do nothing while an icon is shown. A read-only widget opens the image viewer;
            // an editable one opens the sketch editor with this presenter.
            if(Icon.HasValue())
                return;

			if (IsReadOnly)
			{
				try
				{
					AppConfig.Navigation.Navigate(NavigateRequest.To(AppView.ImageDisplay, new object[]
					{
						Model.LongText, BinaryPath
					}));
				}
				catch (Exception e)
				{
					AppConfig.Logger.Error(e, location: "ImageTapped");
					Parent.ShowAlert(T.CouldNotDisplayImage);
				}
			}
			else
			{
				IsWaitingForData = true;
				DeleteSourceFile = true;
				// Marks the next saved answer for white-space cropping; the flag is reset if
				// navigation throws.
				_cropWhiteSpace = true;

                try
                {
                    //Preload HotData from widget Name, CreateDate e.g. .?ImgDate
                    if (_binaryName != null)
					{
						// When the current file name gives a creation date, it becomes the ImgDate
						// hot data, which SetFile uses to name a replacement file.
						var dt = SharedUtils.GetMediaCreateDate(_binaryName);
						if (dt != null)
						{
							EvaluationContext.InitHotData(Model.DataName);
							EvaluationContext.SetHotData(HotDataType.ImgDate, dt.Value);
						}
					}

					AppConfig.Navigation.Navigate(NavigateRequest.To(AppView.SketchCapture, new object[]
					{
						this,
						BinaryPath
					}));
				}
				catch (Exception e)
				{
					AppConfig.Logger.Error(e, location: "ImageTapped");
					Parent.ShowAlert(T.CouldNotCaptureImage);
					IsWaitingForData = false;
					_cropWhiteSpace = false;
				}
			}
		}

		public void GeoTextTapped()
		{
            // Opens the map view with a one-item list holding the parsed position, titled from the
            // widget's title and help text, and passes the map type, tile source and evaluated
            // overlay.
            if (_geoData.IsNullOrEmpty()) return;
            var geoPos = GeoUtils.ToGeoPosition(_geoData);
            if (geoPos == null) return;
            geoPos.Title = VView.TitleText.Text;
            geoPos.Subtitle = VView.HelpText.Text;
            AppConfig.Navigation.Navigate(NavigateRequest.To(AppView.MapDisplay,new object[]{new[] {geoPos }.ToList(), VView.TitleText.Text, false, MapDisplayType, MapTileSourceUrl, 
                MappingUtils.EvaluateOverlayGeo(OverlayGeo, Model.EvalFormula)}));
		}

        protected override void UpdateBinaryUI()
        {
            VView.Image.UpdateUI(false);
        }


        public override void RefreshWidget(FormElementStateChange changeFlag)
        {
            base.RefreshWidget(changeFlag);
            // Only New changes re-read the answer, and not while data changes are ignored. An
            // answer without "|" becomes the whole file name and clears the location.
            if (changeFlag != FormElementStateChange.New) 
                return;

            if (IgnoreDataChange) return;
            
            if (Model.AnswerText.HasValue() && Model.AnswerText.Contains("|"))
            {
                var parts = Model.AnswerText.Split('|');
                _binaryName = parts[0];
                _geoData = parts[1];
            }
            else
            {
                _binaryName = Model.AnswerText;
                _geoData = null;
            }
            
            // Dynamic image loading is scheduled, or runs now depending on whether the current
            // screen is being saved, before the view refreshes.
            DynamicImageScheduler?.ScheduleOrRunNow(Parent.IsSavingCurrentScreen);
            VView.UpdateUI(false);
        }

        public override IAnswerData GetAnswer()
        {
            StringData data = null;
            // Returns null when there is no name or the file is missing. A name "a.jpg" with
            // location "g" gives "a.jpg|g"; without a location it gives "a.jpg".
            if (_binaryName.HasValue() && AppConfig.FileSystem.FileExists(BinaryPath))
            {
                data = new StringData(_binaryName);
                if(_geoData.HasValue())
                    data = new StringData(_binaryName+"|"+_geoData);

                if (_cropWhiteSpace)
                {
                    D.CropImageWhiteSpace(BinaryPath);
                    _cropWhiteSpace = false;
                }
            }
            return data;
        }

        public override void ClearAnswer()
        {
            _geoData = null;
            base.ClearAnswer();
        }

        public override void SetBinaryData(string result)
        {
            // Only a non-empty result is size-checked; a too-large file shows the message and
            // returns, leaving the old answer and the waiting flag unchanged.
            if(result.HasValue())
			{
				var isFileTooBig = IsFileTooLarge(result);
                if (isFileTooBig.Failed)
                {
                    Parent.ShowAlert(isFileTooBig.Message.ToString());
                    return;
                }
            }
            // A null result makes SetFile delete the current binary and clear the name.
            SetFile(result);

            IsWaitingForData = false;
            // The location is always rebuilt from the new image's GPS data, and stays null when
            // geo is off or the image has none.
            _geoData = null;
            if (IncludeGeo && BinaryPath.HasValue() && AppConfig.FileSystem.FileExists(BinaryPath))
            {
                var geo = AppConfig.Geo.GetGpsDataFromImage(BinaryPath);
                if (geo != null)
                {
                    _geoData = geo.ToDataString();
                }
            }
            HandleAnswerChangedOnBgWorker();
        }

        protected override void SetFile(string filePath)
        {
            
            // Any existing binary is deleted before the name is replaced.
            if (_binaryName != null)
                DeleteBinary();

            if (filePath == null)
            {
                _binaryName = null;
                return;
            }
            var ext = Path.GetExtension(filePath);

            var hotImgDt = CoreTime.Now;
            if (EvaluationContext.HasHotData(HotDataType.ImgDate))
            {
                // The hot data is cast to DateTime. If it is absent, the current time is used
                // instead.
                hotImgDt = (DateTime) EvaluationContext.GetHotData(HotDataType.ImgDate);
            }
            // The format gives 18 digits, from two-digit year to millionths of a second, followed
            // by the source extension, such as ".jpg".
            _binaryName = hotImgDt.ToString("yyMMddHHmmssffffff") + ext;
            var binPath = BinaryPath;
            AppConfig.FileSystem.FileCopy(filePath, binPath);
            if (DeleteSourceFile)
                AppConfig.FileSystem.FileDelete(filePath);

            // Only camera captures are copied to the device gallery, and only when the
            // gallery-save attribute is true.
            if (_isCapture && CopyToGallery)
                D.CopyToGallery(Parent.Context, BinaryPath);


        }


    }
}
