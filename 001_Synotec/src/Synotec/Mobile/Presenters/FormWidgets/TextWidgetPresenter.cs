/*
 * Base presenter for text-entry form widgets. It binds a text box to the model's answer and places
 * it in the header row or below it, depending on the display type. Each text change sends the
 * answer through the background worker, with inline constraint checks only while an edit is in
 * progress; ending an edit runs Validate. During an edit, Valid and Invalid refreshes are ignored.
 * A data-change refresh writes the model's text back into the box unless IgnoreDataChange is set.
 */
using Synotec.Common;
using Synotec.Common.ServiceModel.Screens;
using Synotec.Common.Utils;
using Synotec.Mobile.Pages.FormWidgets;
using Synotec.Mobile.UI;
using NRosa.Core;
using NRosa.Core.Model;
using NRosa.Form.Api;

namespace Synotec.Mobile.Presenters.FormWidgets
{
    public abstract class TextWidgetPresenter<V> : FormWidgetPresenter<V>
        where V : FormVWidget, ITextVWidget, new()
    {
        /// <summary>
        /// True between OnEditStarted and OnEditEnded, and reset by ClearAnswer. It decides whether
        /// inline validation runs and whether validity refreshes are skipped.
        /// </summary>
        private bool _editInProgress;

        public TextWidgetPresenter(FormEntryPrompt model, FormPR parent) : base(model, parent)
        {
            Model.DisplayCulture = SharedUtils.CurrentCulture;
        }

        protected override void InitialiseView()
        {
            base.InitialiseView();

            VTextBox answerBox = VView.GetAnswerBox();
            // Placeholder, visibility, enabled state and corner radius are passed as functions
            // rather than fixed values. An absent maxlength attribute gives -1, and an appearance
            // hint containing islabel hides the box.
            answerBox.Set(
                text: Model.AnswerText,
                placeholderFn: _ => Model?.IsReadOnly == false ? GetAnswerHint() : null,
                fontSize: _AnswerFontSize,
                textChanged: _ => SetAnswer(),
                editStarted: OnEditStarted,
                editEnded: OnEditEnded,
                maxLength: Model.FormElement.GetAttributeValueInt("maxlength", -1),
                disablePredictiveSpelling: Model?.FormElement.GetAttributeValueBool("disablePredictiveSpelling") ?? false,
                visibleFn: _ => Model?.AppearanceHint?.Contains("islabel") != true,
                enabledFn: _ => Model?.IsReadOnly == false,
                cornerRadiusFn: _ => ControlRadius());
            
            // Inline: a fixed-width, right-aligned box appended to the header row. Otherwise: a
            // full-width, stretched box added to the widget body.
            if (DisplayType == WidgetDisplayType.Inline)
            {
                answerBox.Flex.Width = AnswerWidth;
                answerBox.Flex.Padding = 10.All();
                answerBox.Flex.Margin = 4.Left();
                answerBox.TextAlign = Align.Right;
                answerBox.Flex.AlignSelf = FlexAlign.End;
                VView.HeaderLayout.Add(answerBox);
            }
            else
            {
                answerBox.Flex.Width = 1;
                answerBox.Flex.Padding = 10.All();
                answerBox.Flex.AlignSelf = FlexAlign.Stretch;
                VView.Add(answerBox);
            }
        }
        
        protected virtual string GetAnswerHint()
        {
            if (Model.IsReadOnly)
                return string.Empty;

            if (Model.PlaceholderText.HasValue())
                return Model.PlaceholderText;

            return null;
        }

        public override void ClearAnswer()
        {
            VView.GetAnswerBox().Text = null;
            _editInProgress = false;
            HandleAnswerChangedOnBgWorker(true, false, validateConstraintsInline: false);
        }

        protected void SetAnswer()
        {
            if (Model == null) return;

            // Inline constraint checks run only while an edit is in progress and the widget allows
            // them. Text changes outside an edit skip them.
            HandleAnswerChangedOnBgWorker(false, false,
                validateConstraintsInline: _editInProgress && ValidateConstraintsInline);
        }

        public void OnEditStarted()
        {
            _editInProgress = true;
            VTextBox answerBox = VView.GetAnswerBox();
            // An inline box switches to left alignment while it is being edited and back to right
            // alignment afterwards; a disabled box keeps its alignment.
            if (DisplayType == WidgetDisplayType.Inline && answerBox.Enabled)
                answerBox.TextAlign = Align.Left;
        }

        public void OnEditEnded()
        {
            _editInProgress = false;
            VTextBox answerBox = VView.GetAnswerBox();
            if (DisplayType == WidgetDisplayType.Inline && answerBox.Enabled)
                answerBox.TextAlign = Align.Right;

            Validate();
        }

        public override void RefreshWidget(FormElementStateChange changeFlag)
        {
            // Validity updates that arrive during an edit are ignored; OnEditEnded runs Validate
            // once the edit finishes.
            if (_editInProgress && changeFlag.In(FormElementStateChange.Valid, FormElementStateChange.Invalid)) return;

            if (changeFlag == FormElementStateChange.None)
            {
                if (IgnoreDataChange) return;

                VView.GetAnswerBox().Text = Model.AnswerText;
            }
            else
            {
                base.RefreshWidget(changeFlag);
            }
        }
    }
}
