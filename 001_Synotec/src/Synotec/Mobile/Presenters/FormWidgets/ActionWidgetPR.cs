/*
 * Shows a form question as up to five buttons, each tied to one of the model's interactions, and
 * keeps the tapped result as the question's string answer. The constructor seeds a cached answer
 * from the model, and InitialiseView builds the buttons with layout, visibility and enabled
 * callbacks chosen by the display type. A tap hands the interaction to the parent form. Its
 * callback result, or else the "result" attribute or the button text, is stored through
 * SetActionResult, which notifies the background worker. GetAnswer, ClearAnswer and the result
 * label all use that one cached field.
 */
using Synotec.Common.ServiceModel.Screens;
using Synotec.Mobile.Pages.FormWidgets;
using Synotec.Mobile.UI;
using NRosa.Core.Model;
using NRosa.Form.Api;
using System;
using System.Linq;
using NRosa.Core.Model.Data;
using Synotec.Common.Utils;

namespace Synotec.Mobile.Presenters.FormWidgets
{
    public class ActionWidgetPR : FormWidgetPresenter<ActionVWidget>, IGetsExternalData
    {
        /// <summary>
        /// Five button slots are always created, and slots with no text are hidden by
        /// ButtonVisible. Model.BtnColors and Model.BtnStyles are indexed from 0 to 4, so each
        /// needs at least five entries.
        /// </summary>
        private const int MAXBTNS = 5;
        /// <summary>
        /// The cached answer, shown in the result label and returned by GetAnswer; null or empty
        /// means no answer.
        /// </summary>
        private string _answerText;

        public ActionWidgetPR(FormEntryPrompt model, FormPR parent)
            : base(model, parent)
        {
            IsWaitingForData = false;
            _isModelEnabled = !this.Model.IsReadOnlyIgnoreForce;
            _answerText = Model.AnswerText; 
        }

        protected override void InitialiseView()
        {
            base.InitialiseView();

            var showAsFlexCols = Model.FormElement.GetAttributeValueBool("flexCols");
            // NaN is returned only when both title and help elements exist and have no text. If
            // either element is null, the ?? yields false and the header keeps a minimum height of
            // 44.
            VView.HeaderLayout.Flex.MinHeightFn = () =>
            {
                if (!VView?.TitleText?.Text.HasValue() ?? false)
                {
                    if (!VView?.HelpText?.Text.HasValue() ?? false)
                    {
                        return System.Single.NaN;
                    };
                }
                return 44;
            };
            VView.Result.Set(
                textFn: v => _answerText,
                visibleFn: v => ResultVisible(v)
            );

            // In flow layout each button stretches to at most 370 wide, only the first gets a top
            // margin, and the return skips the width rules below.
            if (this.DisplayType == WidgetDisplayType.FlowLayout)
            {
                for (var i = 0; i < MAXBTNS; i++)
                {
                    // The copy gives each Tapped lambda its own index. Capturing i directly would
                    // make every button use the final loop value.
                    var idx = i; // to avoid closure error!
                    var vbtn = new VButton
                    {
                        Flex = { Margin = (i == 0) ? UI.FlexExtensions.All(10) : UI.FlexExtensions.AllButTop(10), AlignSelf  = FlexAlign.Stretch, MaxWidth = 370 }, Index = idx,
                        TextFn = v => Model.GetBtnText(v.Index),
                        BgColor = Model.BtnColors[i], VisibleFn = ButtonVisible,
                        EnabledFn = v => !Model.IsReadOnlyIgnoreForce,
                        Size = this.ButtonSize,
                        Tapped = () => ButtonTapped(idx),
                    };
                    ScreenDesignUtils.ApplyDesignStyle(vbtn, Model.BtnStyles[i]);
                    VView.Buttons.Add(vbtn);
                }

                return;
            }

            // Small buttons get a minimum width of 38 and all other sizes get 48.
            var minWidth = ButtonSize == Size.Small ? 38 : 48;
            for (var i=0; i<MAXBTNS; i++)
            {
                var idx = i; // to avoid closure error!
                var vbtn = new VButton
                {
                    Flex = { MinWidth = minWidth, WidthFn = () => 
                        { 
                            // NaN leaves the width to the layout. A lone visible button outside
                            // vertical layout is given a width of 500.
                            if (DisplayType == WidgetDisplayType.Vertical || VView.Buttons.Children.Count(b => b.Visible) > 1) return System.Single.NaN;
                            return 500;
                        }, Margin = UI.FlexExtensions.AllButRight(10) },
                    TextFn = v => Model.GetBtnText(v.Index),
                    BgColor = Model.BtnColors[i], VisibleFn = ButtonVisible,
                    EnabledFn = v => !Model.IsReadOnlyIgnoreForce,
                    Size = this.ButtonSize,
                    Index = idx,
                    Tapped = () => ButtonTapped(idx)
                };
                ScreenDesignUtils.ApplyDesignStyle(vbtn, Model.BtnStyles[i]);

                //max widths for widescreen
                if (DisplayType != WidgetDisplayType.Vertical && !showAsFlexCols)
                {
                    // On wide screens buttons don't grow and take width 0.2. On narrow screens
                    // visible buttons size naturally, while hidden ones grow with width 1.1, are
                    // cloaked rather than collapsed, and drop their minimum width to 0.
                    vbtn.Flex.GrowFn = () => VirtualUI.D.IsWide || ButtonVisible(vbtn) ? 0 : 1;
                    vbtn.Flex.WidthFn = () => VirtualUI.D.IsWide ? 0.2f : (ButtonVisible(vbtn) ? System.Single.NaN : 1.1f);
                    vbtn.VisibilityFn = v => ButtonVisible(v) ? Visibility.Visible : Visibility.Cloaked;
                    vbtn.Flex.MinWidthFn = () => this.ButtonVisible(vbtn) ? minWidth : 0;
                }
                VView.Buttons.Add(vbtn);
            }
        }

        public bool IsWaitingForData { get;  set; }

        public string ResultValue
        {
            get
            {
                // Returns the "result" attribute, or an empty string when it is absent.
                if (this.Model.FormElement.Attributes.ContainsKey("result"))
                {
                    return this.Model.FormElement.Attributes["result"];
                }
                return string.Empty;
            }
        }

        public bool AlwaysTrigger
        {
            get { return this.Model.FormElement.GetAttributeValueBool("alwaysTrigger"); }
        }

        protected bool ResultVisible(VVisualElement v)
        {
            return this.Model != null && this.Model.FormElement.GetAttributeValueBool("showResult")
                && !String.IsNullOrEmpty(_answerText);
        }

        public string ButtonText(int position)
        {
            return Model?.GetBtnText(position);
        }

        public bool ButtonVisible(VVisualElement v)
        {
            int idx = ((VButton)v).Index;
            // In history view only JumpPage interactions whose target isn't ":repnew:" stay
            // visible, and these still need non-empty button text.
            if (Parent?.IsHistoryViewMode ?? false)
            {
                var interAction = Model.Interactions[idx];
                if (interAction.InteractionType != InteractionType.JumpPage)
                {
                    return false;
                }
                if (interAction.InteractScreen == ":repnew:")
                {
                    return false;
                }
            }
            return ButtonText(idx).HasValue();
        }

        public void ButtonTapped(int idx)
        {
            // The answer is chosen in this order: a non-empty callback result, then a non-empty
            // "result" attribute, then the button text. For example, button "Yes" with result
            // attribute "1" and an empty callback result gives the answer "1".
            Parent.HandleInteraction(Model.Interactions[idx], Model.FormIndex, r =>
            {
                if (!string.IsNullOrEmpty(r))
                {
                    SetActionResult(r);
                    return;
                }

                // By deafult result is the name of the button
                r = this.ButtonText(idx);

                // BUT, if there is a the result attribure specified, we shall use that
                if (ResultValue.HasValue())
                {
                    r = this.ResultValue;
                }

                this.SetActionResult(r);
            });
        }

        private void SetActionResult(string result)
        {
            _answerText = result;
            // The alwaysTrigger attribute is passed as the second flag, whereas ClearAnswer always
            // passes false.
            HandleAnswerChangedOnBgWorker(true, AlwaysTrigger);
        }

        public override void ClearAnswer()
        {
            _answerText = null;
            HandleAnswerChangedOnBgWorker(true, false);
        }

        public override IAnswerData GetAnswer()
        {
            // An empty or null answer yields null rather than an empty StringData.
            if (!string.IsNullOrEmpty(_answerText))
            {
                return new StringData(_answerText);
            }
            return null;
        }

        public override void RefreshWidget(FormElementStateChange changeFlag)
        {
            base.RefreshWidget(changeFlag);
            // Only data or button-text changes redraw the buttons; other changes are left to the
            // base refresh.
            if (changeFlag.In(FormElementStateChange.Data, FormElementStateChange.ButtonText))
            {
                VView.Buttons.UpdateUI();
            }
        }
    }
}
