/*
 * Describes one control of a form design as a data contract, with each setting stored under the
 * fixed key given by its DataMember name rather than its property name. Controls nest through
 * Children, so a whole form is a tree of FormDesignControl objects, and GetControlsFlat walks that
 * tree depth-first, yielding each control before its descendants. Most settings are reference
 * types or nullable values, so a key that was never set stays null; the few plain bool and int
 * members cannot represent that and hold false or 0 instead. The two constructors give a new
 * control a name and type, and can also fill in sample texts and styles.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using ServiceStack;

namespace Synotec.Common.ServiceModel.Screens
{
    /// <summary>
    /// Only members marked DataMember are serialized, each under its Name. Renaming a property is
    /// harmless, but changing a Name means designs stored under the old key no longer fill that
    /// property.
    /// </summary>
    [DataContract]
    public class FormDesignControl 
        : ScreenDesignControlBase
    {
        /// <summary>
        /// Both constructors end up here first, because the overload chains to this(), so every
        /// control built in code starts as an inputText named untitled1.
        /// </summary>
        public FormDesignControl()
        {
            Name = "untitled1";
            Type = FormDesignControlType.inputText;
        }

        /// <summary>
        /// With false the result is the same as the parameterless constructor, and every other
        /// member stays null. With true it also builds a sample label, a default label style, an
        /// italic hint style, and hint, invalid and placeholder texts.
        /// </summary>
        public FormDesignControl(bool populateDefaults) : this()
        {
            // Returning early leaves the state set by this() untouched when no defaults are
            // wanted.
            if(!populateDefaults) return;

            Label = new ScreenDesignTranslationText("Sample Field Text", true);
            LabelStyle = new ScreenDesignFontStyle();
            // Each of the three texts gets a single eng entry with empty text, so the object is
            // non-null even though it holds no wording yet.
            Hint = new ScreenDesignTranslationText
            {
                {"eng", string.Empty}
            };
            // The hint style is not the default style used for the label: it sets Decor to italic
            // and gives its own fixed Color string.
            HintStyle = new ScreenDesignFontStyle
            {
                Decor = ScreenDesignFontDecor.Italic,
                Color = "#777777"
            };
            InvalidText = new ScreenDesignTranslationText
            {
                {"eng", string.Empty}
            };
            PlaceHolder = new ScreenDesignTranslationText
            {
                { "eng", string.Empty }
            };
        }

        /// <summary>
        /// Set to inputText by both constructors unless changed afterwards.
        /// </summary>
        [DataMember(Name = "type")]
        public FormDesignControlType Type { get; set; }

        /// <summary>
        /// Starts as untitled1 for every new control; nothing in this class checks that names are
        /// unique within a form or across the Children tree.
        /// </summary>
        [DataMember(Name = "name")]
        public string Name { get; set; }

        [DataMember(Name = "label")]
        public ScreenDesignTranslationText Label { get; set; }
        [DataMember(Name = "labelStyle")]
        public ScreenDesignFontStyle LabelStyle { get; set; }

				[DataMember(Name="hint")]
        public ScreenDesignTranslationText Hint { get; set; }
        [DataMember(Name = "hintStyle")]
        public ScreenDesignFontStyle HintStyle { get; set; }

        [DataMember(Name = "comment")]
        public string Comment { get; set; }

        [DataMember(Name = "placeholder")]
        public ScreenDesignTranslationText PlaceHolder { get; set; }

        /// <summary>
        /// A bool? like this one tells an absent key (null) apart from an explicit false. Plain
        /// bool members such as Required and ReadOnly below cannot, and read as false when unset.
        /// </summary>
        [DataMember(Name = "useCaption")]
        public bool? UseCaption { get; set; }
        [DataMember(Name = "captionDataName")]
        public string CaptionDataName { get; set; }

        [DataMember(Name = "bgColor")]
        public string BgColor { get; set; }

        /// <summary>
        /// Sizes and limits here and in NumLines, Precision, FileSize, AutoCompleteThreshold and
        /// DataSourceRowLimit are kept as strings, so any parsing or range checking is left to
        /// whatever reads the design.
        /// </summary>
        [DataMember(Name = "webFormMaxWidth")]
        public string WebFormMaxWidth { get; set; }

        [DataMember(Name = "layout")]
        public string Layout { get; set; }

        [DataMember(Name = "required")]
        public bool Required { get; set; }
        /// <summary>
        /// Condition strings here and beside ReadOnly, and Relevance, Calculate and Constraint
        /// further down, are stored as given; this class never parses or evaluates them.
        /// </summary>
        [DataMember(Name = "requiredCondition")]
        public string RequiredCondition { get; set; }

        [DataMember(Name = "readOnly")]
        public bool ReadOnly { get; set; }
        [DataMember(Name = "readOnlyCondition")]
        public string ReadOnlyCondition { get; set; }

        [DataMember(Name = "enableInlineEdit")]
        public bool EnableInlineEdit { get; set; }

        /// <summary>
        /// The property is named ShowSearchBar but its stored key is showTableSearch, so search for
        /// both names when tracing where it is used.
        /// </summary>
        [DataMember(Name = "showTableSearch")]
        public bool? ShowSearchBar { get; set; }
        [DataMember(Name = "defaultValue")]
        public string DefaultValue { get; set; }

        [DataMember(Name = "invalidText")]
				public ScreenDesignTranslationText InvalidText { get; set; }

				[DataMember(Name = "relevance")]
        public string Relevance { get; set; }
        [DataMember(Name = "calculate")]
        public string Calculate { get; set; }

        [DataMember(Name = "listBind")]
        public string ListBind { get; set; }
        [DataMember(Name = "globalBind")]
        public string GlobalBind { get; set; }

        [DataMember(Name = "excludeFromDataPage")]
        public bool? ExcludeFromDataPage { get; set; }
        [DataMember(Name = "excludeFromRememberAnswers")]
        public bool? ExcludeFromRememberAnswers { get; set; }

        [DataMember(Name = "constraint")]
        public string Constraint { get; set; }
        [DataMember(Name = "isPersonalData")]
        public bool? IsPersonalData { get; set; }

        /// <summary>
        /// Still read and written under disableNav. The Obsolete attribute only raises compiler
        /// warnings where code uses the property; deleting the member would drop the key from
        /// existing designs the next time they are saved.
        /// </summary>
        [System.Obsolete("Deprecated, We have to keep this indefinitely for back-compat with old screen designs that have this set to true.")]
        [DataMember(Name = "disableNav")]
        public bool? DisableNav { get; set; }
        /// <summary>
        /// Stored under the shorter key ignoreReqChecks, which differs from the property name.
        /// </summary>
        [DataMember(Name = "ignoreReqChecks")]
        public bool? IgnoreRequiredChecks { get; set; }

        [DataMember(Name = "disableNoSaveConfirm")]
        public bool DisableNoSaveConfirm { get; set; }

        [DataMember(Name = "enablePageSwiping")]
        public bool EnablePageSwiping { get; set; }

        [DataMember(Name = "pageTabEnabled")]
        public bool? PageTabEnabled { get; set; }

        [DataMember(Name = "pageTabLimitToCurrentStep")]
        public bool? PageTabLimitToCurrentStep { get; set; }

        [DataMember(Name = "pageTabStyle")]
        public ScreenDesignFontStyle PageTabStyle { get; set; }

        [DataMember(Name = "pageTabBg")]
        public string PageTabBg { get; set; }

        [DataMember(Name = "pageTabSelBg")]
        public string PageTabSelBg { get; set; }

				/// <summary>
				/// Stored under imgResizeTo; the value is a free string that this class does not
				/// check.
				/// </summary>
				[DataMember(Name = "imgResizeTo")]
        public string ImageResizeTo { get; set; }

				[DataMember(Name = "format")]
		    public string Format { get; set; }

		    [DataMember(Name = "numlines")]
        public string NumLines { get; set; }
        /// <summary>
        /// Length, Range and RepeatRange share FormDesignRange, so each carries its own IsEnabled
        /// flag and its own string bounds.
        /// </summary>
        [DataMember(Name = "length")]
        public FormDesignRange Length { get; set; }
        [DataMember(Name = "disablePredictiveSpelling")]
        public bool? DisablePredictiveSpelling { get; set; }
        [DataMember(Name = "kind")]
        public string Kind { get; set; }

        [DataMember(Name = "mapTileSourceUrl")]
        public string MapTileSourceUrl { get; set; }

        [DataMember(Name = "fileName")]
        public string FileName { get; set; }
        [DataMember(Name = "forceOverwrite")]
        public bool? ForceOverwrite { get; set; }
        [DataMember(Name = "copyOnEdit")]
        public bool? CopyOnEdit { get; set; }
        [DataMember(Name = "precision")]
        public string Precision { get; set; }
        [DataMember(Name = "filesize")]
        public string FileSize { get; set; }
        [DataMember(Name = "forceCapture")]
        public bool? ForceCapture { get; set; }
        [DataMember(Name = "targetUrl")]
        public string TargetUrl { get; set; }
        [DataMember(Name = "gallerySave")]
        public bool? GallerySave { get; set; }
        [DataMember(Name = "allowImageCrop")]
        public bool? AllowImageCrop { get; set; }
        [DataMember(Name = "includeGeo")]
        public bool? IncludeGeo { get; set; }
        [DataMember(Name = "watermarkBgColor")]
        public string WatermarkBgColor { get; set; }
				[DataMember(Name = "watermarkStyle")]
        public ScreenDesignFontStyle WatermarkStyle { get; set; }
				[DataMember(Name = "enableWatermarkStrokeOutline")]
        public bool? EnableWatermarkStrokeOutline { get; set; }
				/// <summary>
				/// Nullable value types here and on Trigger let an absent key stay null instead of
				/// taking the type's default value.
				/// </summary>
				[DataMember(Name = "watermarkAlignment")]
        public ScreenDesignAlignment? WatermarkAlignment { get; set; }
        [DataMember(Name = "displayKind")]
        public string DisplayKind { get; set; }
        /// <summary>
        /// Nullable, unlike the plain int layout members at the end, so no interval set and an
        /// interval of zero can be told apart.
        /// </summary>
        [DataMember(Name = "minuteInterval")]
        public int? MinuteInterval { get; set; }
        [DataMember(Name = "range")]
        public FormDesignRange Range { get; set; }
        [DataMember(Name = "accuracy")]
        public string Accuracy { get; set; }
        [DataMember(Name = "usemaps")]
        public bool? UseMaps { get; set; }
        [DataMember(Name = "addressEnabled")]
        public bool? AddressEnabled { get; set; }
        [DataMember(Name = "hideAddress")]
        public bool? HideAddress { get; set; }
        [DataMember(Name = "fastAcquisition")]
        public bool? FastAcquisition { get; set; }
        [DataMember(Name = "choicesFrom")]
        public string ChoicesFrom { get; set; }
        [DataMember(Name = "isMultiSelect")]
        public bool? IsMultiSelect { get; set; }
        [DataMember(Name = "displayStyle")]
        public string DisplayStyle { get; set; }
        /// <summary>
        /// Static Options, DataSource and ChoicesFrom are separate members; nothing here stops more
        /// than one of them being set at the same time.
        /// </summary>
        [DataMember(Name = "options")]
        public FormDesignChoiceStaticOptions Options { get; set; }
        [DataMember(Name = "dataSource")]
        public FormDesignChoicesDataSource DataSource { get; set; }
        /// <summary>
        /// Holds up to five color strings, one per numbered slot.
        /// </summary>
        [DataMember(Name = "optionColors")]
        public FormDesignMultiColors OptionColors { get; set; }
        [DataMember(Name = "optionBg")]
        public string OptionBg { get; set; }
        /// <summary>
        /// Short keys acThreshold and acRegex map to these longer property names; both values are
        /// kept as strings.
        /// </summary>
        [DataMember(Name = "acThreshold")]
        public string AutoCompleteThreshold { get; set; }
        [DataMember(Name = "acRegex")]
        public string AutoCompleteRegex { get; set; }
        [DataMember(Name = "dsRowLimit")]
        public string DataSourceRowLimit { get; set; }
        [DataMember(Name = "canBarcode")]
        public bool? CanBarcode { get; set; }
        [DataMember(Name = "autoSelectSingle")]
        public bool? AutoSelectSingle { get; set; }
        [DataMember(Name = "collapse")]
        public bool? Collapse { get; set; }
        [DataMember(Name = "alwaysShowDefault")]
        public bool? AlwaysShowDefault { get; set; }

        /// <summary>
        /// Signature and ContactlessSignature are separate nullable flags; the second is stored
        /// under the key contactless.
        /// </summary>
        [DataMember(Name = "signature")]
        public bool? Signature { get; set; }        
		[DataMember(Name = "contactless")]
        public bool? ContactlessSignature { get; set; }
        [DataMember(Name = "signatureColor")]
        public string SignatureColor { get; set; }

        /// <summary>
        /// The members from here to ReassignToGroup are the first of three parallel sets of 17. The
        /// second set has the suffix 1 and the third the suffix 2, on both property and key, so
        /// code handling one slot must use the same suffix for every member of it.
        /// </summary>
        [DataMember(Name="next")]  public string Next { get; set; }
        [DataMember(Name="target")]  public string Target { get; set; }
        [DataMember(Name="taskTemplate")]  public string TaskTemplate { get; set; }
        [DataMember(Name="isOverride")]  public bool? IsOverride { get; set; }
        [DataMember(Name="days")]  public string Days { get; set; }
        [DataMember(Name="completeAt")]  public bool? CompleteAt { get; set; }
        [DataMember(Name="completeAtLon")]  public string CompleteAtLon { get; set; }
        [DataMember(Name="completeAtLat")]  public string CompleteAtLat { get; set; }
        [DataMember(Name="completeAtLot")]  public string CompleteAtLot { get; set; }
        [DataMember(Name="completeAtText")]  public string CompleteAtText { get; set; }
        [DataMember(Name="completeAtCountry")]  public string CompleteAtCountry { get; set; }
        [DataMember(Name="desc")]  public string Desc { get; set; }
        [DataMember(Name="info")]  public string Info { get; set; }
        [DataMember(Name="icon")]  public string Icon { get; set; }
        [DataMember(Name="reassign")]  public bool? Reassign { get; set; }
        [DataMember(Name="reassignTo")]  public string ReassignTo { get; set; }
        [DataMember(Name="reassignToGroup")]  public string ReassignToGroup { get; set; }

        /// <summary>
        /// Second set: the same 17 members as above, each key ending in 1.
        /// </summary>
        [DataMember(Name="next1")]  public string Next1 { get; set; }
        [DataMember(Name="target1")]  public string Target1 { get; set; }
        [DataMember(Name="taskTemplate1")]  public string TaskTemplate1 { get; set; }
        [DataMember(Name="isOverride1")]  public bool? IsOverride1 { get; set; }
        [DataMember(Name="days1")]  public string Days1 { get; set; }
        [DataMember(Name="completeAt1")]  public bool? CompleteAt1 { get; set; }
        [DataMember(Name="completeAtLon1")]  public string CompleteAtLon1 { get; set; }
        [DataMember(Name="completeAtLat1")]  public string CompleteAtLat1 { get; set; }
        [DataMember(Name="completeAtLot1")]  public string CompleteAtLot1 { get; set; }
        [DataMember(Name="completeAtText1")]  public string CompleteAtText1 { get; set; }
        [DataMember(Name="completeAtCountry1")]  public string CompleteAtCountry1 { get; set; }
        [DataMember(Name="desc1")]  public string Desc1 { get; set; }
        [DataMember(Name="info1")]  public string Info1 { get; set; }
        [DataMember(Name="icon1")]  public string Icon1 { get; set; }
        [DataMember(Name="reassign1")]  public bool? Reassign1 { get; set; }
        [DataMember(Name="reassignTo1")]  public string ReassignTo1 { get; set; }
        [DataMember(Name="reassignToGroup1")]  public string ReassignToGroup1 { get; set; }

        /// <summary>
        /// Third set: the same 17 members again, each key ending in 2.
        /// </summary>
        [DataMember(Name="next2")]  public string Next2 { get; set; }
        [DataMember(Name="target2")]  public string Target2 { get; set; }
        [DataMember(Name="taskTemplate2")]  public string TaskTemplate2 { get; set; }
        [DataMember(Name="isOverride2")]  public bool? IsOverride2 { get; set; }
        [DataMember(Name="days2")]  public string Days2 { get; set; }
        [DataMember(Name="completeAt2")]  public bool? CompleteAt2 { get; set; }
        [DataMember(Name="completeAtLon2")]  public string CompleteAtLon2 { get; set; }
        [DataMember(Name="completeAtLat2")]  public string CompleteAtLat2 { get; set; }
        [DataMember(Name="completeAtLot2")]  public string CompleteAtLot2 { get; set; }
        [DataMember(Name="completeAtText2")]  public string CompleteAtText2 { get; set; }
        [DataMember(Name="completeAtCountry2")]  public string CompleteAtCountry2 { get; set; }
        [DataMember(Name="desc2")]  public string Desc2 { get; set; }
        [DataMember(Name="info2")]  public string Info2 { get; set; }
        [DataMember(Name="icon2")]  public string Icon2 { get; set; }
        [DataMember(Name="reassign2")]  public bool? Reassign2 { get; set; }
        [DataMember(Name="reassignTo2")]  public string ReassignTo2 { get; set; }
        [DataMember(Name="reassignToGroup2")]  public string ReassignToGroup2 { get; set; }

        /// <summary>
        /// Both QR values are free strings; no format is enforced here.
        /// </summary>
        [DataMember(Name = "qrForeground")]
        public string QrForeground { get; set; }
        [DataMember(Name = "qrBackground")]
        public string QrBackground { get; set; }

        [DataMember(Name = "mimeType")]
        public string MimeType { get; set; }

        /// <summary>
        /// RecordKey and LockOnWrite are independent members; nothing in this class links one to
        /// the other.
        /// </summary>
        [DataMember(Name="recordKey")]
        public string RecordKey { get; set; }
		[DataMember(Name="lockOnWrite")]
        public bool? LockOnWrite { get; set; }

		[DataMember(Name="formulaValue")]
        public string FormulaValue { get; set; }

		[DataMember(Name="templateValue")]
        public string TemplateValue { get; set; }

        /// <summary>
        /// Nullable, so an absent flexCols key stays null rather than false.
        /// </summary>
        [DataMember(Name = "flexCols")]
        public bool? FlexCols { get; set; }

		// Buttons
        [DataMember(Name="btn0")]
        public ScreenDesignButton Btn0 { get; set; }

        // Single button
        [DataMember(Name = "btnText")]
        public ScreenDesignTranslationText BtnText { get; set; }
        /// <summary>
        /// BtnText, BtnStyle and BtnColor form an unnumbered button group that sits beside Btn0 and
        /// the numbered slots below. Each group is stored under its own keys.
        /// </summary>
        [DataMember(Name = "btnStyle")]
        public ScreenDesignFontStyle BtnStyle { get; set; }
        [DataMember(Name = "btnColor")]
        public string BtnColor { get; set; }

        // Single button legacy
		[DataMember(Name = "interaction")]
        public ScreenDesignInteraction Interaction { get; set; }
		/// <summary>
		/// UploadInteraction is kept as a second interaction beside Interaction, under its own key.
		/// </summary>
		[DataMember(Name = "uploadInteraction")]
        public ScreenDesignInteraction UploadInteraction { get; set; }

        // Multi buttons
		[DataMember(Name = "btnText0")]
        public ScreenDesignTranslationText BtnText0 { get; set; }
        /// <summary>
        /// The numbered button slots 0 to 4 each have text, style, color and interaction members,
        /// but only slots 0, 1 and 2 also have a background color member.
        /// </summary>
        [DataMember(Name = "btnStyle0")]
        public ScreenDesignFontStyle BtnStyle0 { get; set; }
		[DataMember(Name="btnColor0")]
        public string BtnColor0 { get; set; }
		[DataMember(Name="btnBgColor0")]
        public string BtnBgColor0 { get; set; }
		[DataMember(Name="interaction0")]
        public ScreenDesignInteraction Interaction0 { get; set; }

		[DataMember(Name="btnText1")]
        public ScreenDesignTranslationText BtnText1 { get; set; }
        [DataMember(Name = "btnStyle1")]
        public ScreenDesignFontStyle BtnStyle1 { get; set; }
		[DataMember(Name="btnColor1")]
        public string BtnColor1 { get; set; }
		[DataMember(Name="btnBgColor1")]
        public string BtnBgColor1 { get; set; }
		[DataMember(Name="interaction1")]
        public ScreenDesignInteraction Interaction1 { get; set; }

		[DataMember(Name="btnText2")]
        public ScreenDesignTranslationText BtnText2 { get; set; }
        [DataMember(Name = "btnStyle2")]
        public ScreenDesignFontStyle BtnStyle2 { get; set; }
		[DataMember(Name="btnColor2")]
        public string BtnColor2 { get; set; }
		[DataMember(Name="btnBgColor2")]
        public string BtnBgColor2 { get; set; }
		[DataMember(Name="interaction2")]
        public ScreenDesignInteraction Interaction2 { get; set; }

		[DataMember(Name="btnText3")]
        public ScreenDesignTranslationText BtnText3 { get; set; }
        [DataMember(Name = "btnStyle3")]
        public ScreenDesignFontStyle BtnStyle3 { get; set; }
		/// <summary>
		/// Slot 3 has no btnBgColor3 member, so a key of that name would not be read into this
		/// class.
		/// </summary>
		[DataMember(Name="btnColor3")]
        public string BtnColor3 { get; set; }
		[DataMember(Name="interaction3")]
        public ScreenDesignInteraction Interaction3 { get; set; }

		[DataMember(Name="btnText4")]
        public ScreenDesignTranslationText BtnText4 { get; set; }
        [DataMember(Name = "btnStyle4")]
        public ScreenDesignFontStyle BtnStyle4 { get; set; }
        /// <summary>
        /// Slot 4 likewise has no background color member.
        /// </summary>
        [DataMember(Name="btnColor4")]
        public string BtnColor4 { get; set; }
		[DataMember(Name="interaction4")]
        public ScreenDesignInteraction Interaction4 { get; set; }

		/// <summary>
		/// The property InteractionResult is stored under the plain key result;
		/// ShowInteractionResult uses showResult.
		/// </summary>
		[DataMember(Name = "result")]
        public string InteractionResult { get; set; }
        [DataMember(Name = "showResult")]
        public bool? ShowInteractionResult { get; set; }
        [DataMember(Name = "alwaysTrigger")]
        public bool? AlwaysTrigger { get; set; }

		[DataMember(Name = "mediafile")]
        public string MediaFile { get; set; }
        [DataMember(Name = "enlargeOnPress")]
        public bool? EnlargeOnPress { get; set; }
        /// <summary>
        /// The stored key is loop while the property is IsRepeatable; RepeatRange below carries its
        /// own enable flag and string bounds.
        /// </summary>
        [DataMember(Name = "loop")]
        public bool? IsRepeatable { get; set; }
        [DataMember(Name = "repeatRange")]
        public FormDesignRange RepeatRange { get; set; }
        [DataMember(Name = "dontAllowRepeatDelete")]
        public bool? DontAllowRepeatDelete { get; set; }

        /// <summary>
        /// The property name carries a Deprecated prefix but the stored key is plain
        /// skipValidation. It is still serialized, next to the separate ValidationMode string.
        /// </summary>
        [DataMember(Name = "skipValidation")]
        public bool? DeprecatedSkipValidation { get; set; }
        [DataMember(Name = "validationMode")]
        public string ValidationMode { get; set; }

        /// <summary>
        /// Controls of the same type, which form the tree that GetControlsFlat walks; a null list
        /// and an empty list both mean no children there.
        /// </summary>
        [DataMember(Name = "children")]
        public List<FormDesignControl> Children { get; set; }

        [DataMember(Name = "populateFromDS")]
        public bool? PopulateFromDS { get; set; }
        [DataMember(Name = "noDisplay")]
        public bool? NoDisplay { get; set; }
        [DataMember(Name = "noDisplayGallery")]
        public bool? NoDisplayGallery { get; set; }
        [DataMember(Name = "displayInline")]
        public bool? DisplayInline { get; set; }

        /// <summary>
        /// An array that stays null when the key is absent; code reading it must allow for null as
        /// well as empty.
        /// </summary>
        [DataMember(Name = "barcodeFormats")]
        public string[] BarcodeFormats { get; set; }
        [DataMember(Name = "barcodeMinimumLength")]
        public int? BarcodeMinimumLength { get; set; }
        [DataMember(Name = "scannerType")]
        public string ScannerType { get; set; }
        [DataMember(Name = "resultMode")]
        public string ResultMode { get; set; }
        [DataMember(Name = "limitFileTypes")]
        public string LimitFileTypes { get; set; }

        [DataMember(Name = "restRequest")]
        public ScreenDesignRESTRequest RestRequest { get; set; }

        /// <summary>
        /// Nullable, so a control with no trigger set holds null here.
        /// </summary>
        [DataMember(Name = "trigger")]
        public ScreenDesignEvent? Trigger { get; set; }

        [DataMember(Name = "overlayGeo")]
        public string OverlayGeo { get; set; }

		[DataMember(Name = "flowLayout")]
		public FlowLayoutInfo FlowLayout { get; set; }

		/// <summary>
		/// ResponsiveBreakpoint, MobileColumns and TabletColumns are plain ints, so they hold 0
		/// whenever they are not set.
		/// </summary>
		[DataMember(Name = "responsiveBreakpoint")]
		public int ResponsiveBreakpoint { get; set; }
		[DataMember(Name = "mobileColumns")]
		public int MobileColumns { get; set; }
        [DataMember(Name = "tabletColumns")]
        public int TabletColumns { get; set; }

        /// <summary>
        /// Yields this control first, then the whole subtree of each child in list order. For a
        /// root with children A (which has child A1) and B, the sequence is root, A, A1, B.
        /// Evaluation is lazy and starts only when the result is enumerated, so Children is read at
        /// that time, not when the method is called.
        /// </summary>
        public IEnumerable<FormDesignControl> GetControlsFlat()
        {
            yield return this;
            // IsNullOrEmpty is the ServiceStack extension, so a null Children list gives the same
            // empty sequence as an empty one. SelectMany recurses into each child, so each subtree
            // comes out whole before its next sibling starts. The walk assumes Children forms a
            // tree: a control reachable from itself would keep the enumeration going forever.
            foreach (var c in Children.IsNullOrEmpty() ? Enumerable.Empty<FormDesignControl>() : Children.SelectMany(c => c.GetControlsFlat()))
            {
                yield return c;
            }
        }
    }
}
