/*
 * Presents integer and decimal form questions as text entry limited to 15 characters. Each reads
 * the typed text back as an answer, returning null when the text is empty or cannot be parsed. The
 * integer widget allows no decimal digits. The decimal widget takes its digit limit from the
 * "precision" attribute.
 */
using System;
using NRosa.Form.Api;
using Synotec.Common;
using Synotec.Common.Utils;
using NRosa.Core.Model.Data;
using Synotec.Mobile.Pages.FormWidgets;
using Synotec.Mobile.UI;

namespace Synotec.Mobile.Presenters.FormWidgets
{
    public class IntegerWidgetPR : TextWidgetPresenter<IntegerVWidget>
    {
        public IntegerWidgetPR(FormEntryPrompt model, FormPR parent) : base(model, parent)
        {
        }

        protected override void InitialiseView()
        {
            base.InitialiseView();

            VView.Answer.MaxLength = 15;
            // Zero decimal fragments keeps the view from accepting a decimal part.
            VView.Answer.MaxDecimalFragments = 0;
        }

        protected override string GetAnswerHint()
        {
            string answerHint = base.GetAnswerHint();

            if (answerHint.HasValue())
                return answerHint;

            // The integer hint is only used when the base class provides none.
            return VirtualUI.T.IntegerHint;
        }

        public override IAnswerData GetAnswer()
        {
            if (!VView.Answer.Text.HasValue())
                return null;

            try
            {
                // The text is parsed as a double in the current culture and truncated toward zero.
                // For example, "12.9" gives 12 and "-3.7" gives -3. Text that does not parse gives
                // no answer.
                if (double.TryParse(VView.Answer.Text, out double d))
                    return new IntegerData((long)d);

                return null;
            }
            catch (Exception ex)
            {
                AppConfig.Logger.Error(ex);
                return null;
            }
        }
    }

    public class DecimalWidgetPR : TextWidgetPresenter<DecimalVWidget>
    {
        public DecimalWidgetPR(FormEntryPrompt model, FormPR parent) : base(model, parent)
        {
        }

        protected override void InitialiseView()
        {
            base.InitialiseView();

            int precision = -1;
            bool anyPrecision = false;

            if (Model.FormElement.Attributes.ContainsKey("precision"))
            {
                string precisionStr = Model.FormElement.Attributes["precision"];
                // For example, "2" limits input to 2 decimal digits. An absent attribute, "Any",
                // or text that is not an integer all leave the limit at -1.
                anyPrecision = precisionStr != "Any" && int.TryParse(precisionStr, out precision);
            }

            VView.Answer.MaxLength = 15;
            VView.Answer.MaxDecimalFragments = anyPrecision ? precision : -1;
        }

        protected override string GetAnswerHint()
        {
            string answerHint = base.GetAnswerHint();

            if (answerHint.HasValue())
                return answerHint;

            return VirtualUI.T.DecimalHint;
        }

        public override IAnswerData GetAnswer()
        {
            if (!VView.Answer.Text.HasValue())
                return null;

            try
            {
                // Parses using the current culture's number format. Any parse error is logged and
                // gives no answer.
                return DecimalData.ParseCultureSpecificText(VView.Answer.Text);
            }
            catch (Exception ex)
            {
                AppConfig.Logger.Error(ex);
                return null;
            }
        }
    }
}
