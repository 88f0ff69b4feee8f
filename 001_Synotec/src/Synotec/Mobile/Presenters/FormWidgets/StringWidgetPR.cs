/*
 * Presents a text answer for a form prompt. During view setup it sets the header height, line
 * count, input format and predictive-spelling option from the prompt's attributes and appearance
 * hint. It picks a placeholder hint that matches the input format and returns the typed text as
 * string answer data. The appearance hint is matched by substring, and the line count grows with
 * the line breaks already in a saved answer.
 */
using Synotec.Common.Utils;
using Synotec.Mobile.UI;
using Synotec.Mobile.Pages.FormWidgets;
using NRosa.Core.Model.Data;
using System;
using System.Linq;
using System.Text.RegularExpressions;
using NRosa.Form.Api;

namespace Synotec.Mobile.Presenters.FormWidgets
{
    public class StringWidgetPR : TextWidgetPresenter<StringVWidget>
    {
        public StringWidgetPR(FormEntryPrompt model, FormPR parent) : base(model, parent)
        {
        }
        protected override void InitialiseView()
        {
            base.InitialiseView();
            
            // The header reserves 44 only when title or help text is present and otherwise
            // collapses to 0; the lambda runs later, so it re-checks VView for null.
            VView.HeaderLayout.Flex.MinHeightFn = new Func<float>(() =>
            {
                return ( VView != null && (SharedUtils.HasValue(VView.TitleText.Text) || SharedUtils.HasValue(VView.HelpText.Text)) ) ? 44 : 0;
            });
            
            var answer = VView.Answer;
            answer.MinLines = GetLines();
            // A single-line answer is capped at one line; any larger count sets MaxLines to 0.
            answer.MaxLines = GetLines()==1 ? 1 : 0;
            answer.InputFormat = GetInputFormat(Model.AppearanceHint);
            answer.DisablePredictiveSpelling = Model?.FormElement.GetAttributeValueBool("disablePredictiveSpelling") ?? false;
        }
        
        protected override string GetAnswerHint()
        {
            var hint = base.GetAnswerHint();
            // A hint from the base class takes precedence; the format-specific hints apply only
            // when it is empty.
            if (SharedUtils.HasValue(hint)) { return hint; }
            var fmt = GetInputFormat(Model.AppearanceHint);
            if (fmt == InputFormat.EmailAddress) { return T.EmailHint; }
            else if (fmt == InputFormat.LocalPhone) { return T.LocalPhoneHint; }
            else if (fmt == InputFormat.InternationalPhone) { return T.IntlPhoneHint; }
            else if (fmt == InputFormat.WebAddress) { return T.WebAddressHint; }
            else if (fmt == InputFormat.ListOfEmails) { return T.ListOfEmailsHint; }
            return T.TextHint;
        }
        
        protected InputFormat AnswerFormat {
            get {
                return GetInputFormat(Model.AppearanceHint);
            }
        }
        public static InputFormat GetInputFormat(string appearanceHint)
        {
            if (! SharedUtils.HasValue(appearanceHint)) { return InputFormat.None; }
            // The checks run in order, so the first matching phrase wins: a hint containing both
            // "email address" and "list of emails" yields EmailAddress.
            if (appearanceHint.Contains("email address")) { return InputFormat.EmailAddress; }
            if (appearanceHint.Contains("local phone")) { return InputFormat.LocalPhone; }
            if (appearanceHint.Contains("international phone")) { return InputFormat.InternationalPhone; }
            if (appearanceHint.Contains("web address")) { return InputFormat.WebAddress; }
            if (appearanceHint.Contains("custom format")) { return InputFormat.Custom; }
            if (appearanceHint.Contains("list of emails")) { return InputFormat.ListOfEmails; }
            return InputFormat.None;
        }
        
        protected int GetLines()
        {
            // Defaults to -1 when the attribute is absent. For example, with no attribute and the
            // answer "a\nb\r\nc", there are 2 breaks, so lines = max(-1, min(10, 3)) = 3. An
            // explicit value above 1 is kept as it is.
            int lines = Model.FormElement.GetAttributeValueInt("numlines", -1);
            var answerText = Model.AnswerText;
            if (lines <= 1 && SharedUtils.HasValue(answerText) )
            {
                int numLines = Regex.Matches(answerText, @"(\r\n)|(\r)|(\n)").Count; // Count explicit line-breaks only
                lines = Math.Max(lines, Math.Min(10, numLines + 1));
            }
            // A missing attribute with an empty answer leaves -1 here, which falls back to 1.
            if (lines <= 0) { return 1; }
            return lines;
        }
        
        public override IAnswerData GetAnswer()
        {
            // Whitespace-only text counts as no answer, so null is returned.
            if (!string.IsNullOrWhiteSpace(VView.Answer.Text))
            {
                return new StringData(VView.Answer.Text);
            }
            return null;
        }
    }
}
