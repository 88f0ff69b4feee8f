/*
 * Shows a form step as up to three option buttons and records the tapped choice as the parent
 * form's step result. The constructor restores the highlighted button from the parent's stored
 * StepResult, but only when this widget is the current step and the result's step name matches.
 * Otherwise it keeps just the model's answer text. A tap validates the form, may store the result,
 * signals an answer change and hands any configured interaction to the parent. GetAnswer then
 * returns the selected text as string data.
 */
using Synotec.Common;
using Synotec.Common.Utils;
using Synotec.Mobile.Pages.FormWidgets;
using Synotec.Mobile.UI;
using NRosa.Core.Model;
using NRosa.Core.Model.Data;
using NRosa.Form.Api;
using ServiceStack;
using System;
using System.Linq;
using Synotec.Common.ServiceModel.Screens;
using Size = Synotec.Common.ServiceModel.Screens.Size;


namespace Synotec.Mobile.Presenters.FormWidgets
{
    public class StepWidgetPR : FormWidgetPresenter<StepVWidget>
    {

        /// <summary>
        /// Set once in the constructor. A widget that is not the current step is never visible and
        /// only carries the model's answer text.
        /// </summary>
        bool _isCurrentStep;

        public StepWidgetPR(FormEntryPrompt model, FormPR parent) : base(model, parent)
        {
            _isCurrentStep = Model.IsCurrentStep;

            if (!_isCurrentStep)
            {
                SelectedBtnText = Model.AnswerText;
                return;
            }
            
            // -1 means no button is highlighted, so every button is painted with its background
            // colour.
            SelectedIndex = -1;
            // A stored result from another step is ignored, which leaves SelectedBtnText null and
            // makes GetAnswer return null.
            if (Parent.StepResult == null || Parent.StepResult.StepName != Model.DataName)
            {
                return;
            }

            SelectedBtnText = Parent.StepResult.Result;
            // restore selected index from stepResult
            for (int i = 0; i < 3; i++)
            {
                // Buttons are matched by text, so the lowest index wins on duplicates. For
                // example, texts "Yes", "No", "Yes" with result "Yes" select index 0.
                if (Model.GetBtnText(i) == Parent.StepResult.Result)
                {
                    SelectedIndex = i;
                    break;
                }
            }
        }

        protected override void InitialiseView()
        {
            base.InitialiseView();

            // The header reserves 44 units only while a title or help text is present, and
            // collapses to 0 otherwise.
            VView.HeaderLayout.Flex.MinHeightFn = () => {
                return SharedUtils.HasValue(VView.TitleText.Text) || SharedUtils.HasValue(VView.HelpText.Text) ? 44 : 0;
            };

            if (DisplayType == WidgetDisplayType.FlowLayout)
            {
                for (int i = 0; i < 3; i++)
                {
                    // The copy is needed because a for loop variable is shared by all iterations.
                    // Without it, every Tapped lambda would see 3.
                    var index = i;
                    var vbtn = new VButton()
                    {
                        Flex = {
                            Margin = index == 0 ? 10.All() : 10.AllButTop(0),
                            AlignSelf = FlexAlign.Stretch,
                            MaxWidth = 300
                        },
                        Text = Model.GetBtnText(index),
                        Size = ButtonSize,
                        Index = index,
                        Visible = OptionVisible(index),
                        Tapped = () => BtnTapped(index)
                    };
                    vbtn.ApplyDesignStyle(Model.BtnStyles[index], DisplaySmall ? VirtualUI.S.FontSize_S : VirtualUI.S.FontSize_L, DisplaySmall ? 1 : 2);
                    VView.OptionBtns.Add(vbtn);
                }
                SetOptionBgColors();
                return;
            }

            for (int i = 0; i < 3; i++)
            {
                var index = i;
                var vbtn = new VButton()
                {
                    Flex = {
                        MinWidth = ButtonSize == Size.Small
                        ? 38
                        : 48
                    },
                    Text = Model.GetBtnText(index),
                    Size = ButtonSize,
                    Index = index,
                    Visible = OptionVisible(index),
                    Tapped = () => BtnTapped(index)
                };

                // Evaluated at layout time, so the argument depends on which button is last then.
                // With three buttons, the third gets 10 and the first two get 0.
                vbtn.Flex.MarginFn = () => {
                    return 10.TopBottom( VView.OptionBtns.Children.LastOrDefault() == vbtn ? 10 : 0 );
                };

                vbtn.ApplyDesignStyle(Model.BtnStyles[index], DisplaySmall ? VirtualUI.S.FontSize_S : VirtualUI.S.FontSize_L, DisplaySmall ? 1 : 2);
                VView.OptionBtns.Add(vbtn);
            }
            SetOptionBgColors();
        }

        void SetOptionBgColors()
        {
            for (int i = 0; i < 3; i++)
            {
                // The selected button takes its highlight colour from BtnColors, and all others
                // take BtnBgColors. This expects three entries in each list and three buttons.
                VView.OptionBtns[i].BgColor = SelectedIndex == i
                    ? Model.BtnColors[i]
                    : Model.BtnBgColors[i];
            }
        }

        bool OptionVisible(int i)
        {
            return !string.IsNullOrEmpty(Model.GetBtnText(i));
        }

        protected override  bool IsVisible(VVisualElement v)
        {
            if (Model == null)
                return false;

            // The widget is hidden when all three button texts are null or empty.
            if(!OptionVisible(0) && !OptionVisible(1) && !OptionVisible(2))
            {
                return false;
            }

           return _isCurrentStep && base.IsVisible(v);
        }

        /// <summary>
        /// the button text which was selected
        /// </summary>
        public string SelectedBtnText {
            get;
            private set;
        }

        public int SelectedIndex {
            get;
            private set;
        }

        public virtual void BtnTapped(int idx)
        {
            if (idx < 0)
            {
                return;
            }

            // Validates the form up to the last current widget and returns the entries that fail.
            var empty = Parent.ValidateForm(Parent.CurrentWidgets.Last().Model.FormIndex);

            if (Model.Interactions[idx].InteractionType != InteractionType.None)
            {
                // The result is stored only if nothing fails, or if the single failure is this
                // step itself. The interaction runs either way.
                if (empty.IsEmpty() || empty.Count == 1 && empty.First().Index.Equals(Model.FormIndex)) 
                {
                    setStepResult(idx);
                }

                HandleAnswerChangedOnBgWorker();

                Parent.HandleInteraction(Model.Interactions[idx], Model.FormIndex);
                return;
            }

            // Without an interaction, the result is stored regardless of validation.
            setStepResult(idx);
            HandleAnswerChangedOnBgWorker();
        }

        public override void ClearAnswer()
        {
        }

        public override IAnswerData GetAnswer()
        {
            return !string.IsNullOrEmpty(SelectedBtnText) ? new StringData(SelectedBtnText) : null;
        }

        public override void RefreshWidget(FormElementStateChange changeFlag)
        {
            if (changeFlag == FormElementStateChange.Enabled)
            {
                foreach (var vbtn in VView.OptionBtns)
                {
                    // Every button follows the enabled state of the whole view.
                    vbtn.Enabled = IsEnabled(VView);
                }
            }
            base.RefreshWidget(changeFlag);
        }

        void setStepResult(int idx)
        {
            SelectedIndex = idx;
            SelectedBtnText = Model.GetBtnText(idx);
            SetOptionBgColors();
            // Replaces the parent's result with one keyed by this step's data name, which the
            // constructor reads back when the widget is rebuilt.
            Parent.StepResult = new FormStepResult() {
                Result = SelectedBtnText,
                StepName = Model.DataName
            };
        }
    }
}
