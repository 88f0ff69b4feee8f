/*
 * Shows a modal dialog with a text field and up to three buttons, then hands the chosen button and
 * typed text to the caller. ShowNative inflates the input layout, fills in the message, hint and
 * default text, and sets the keyboard type and length limit. It then builds the dialog with every
 * button routed to HandleTextDialog. HandleTextDialog turns the Android button code into a
 * DialogOption and wraps it with the current text. OnOptionSelected throttles, records, dismisses
 * and schedules the OptionSelected callback. The layout is inflated from the shell given to
 * AssignHost, while the dialog builder uses DroidUtils.CurrentActivity.
 */
using System;
using SyneLix.Activities;
using SyneLix.UI;
using SyneLix.Utils;
using Synotec.Common.Utils;
using Android.Views;
using Android.Widget;
using Android.Content;
using Android.App;
using Android.Text;

namespace Synotec.Mobile.UI
{
    public class VInputDialogBox : VDialog
    {
     
        private Android.App.AlertDialog _alertDialog;
        private Android.Widget.EditText _alertText;
        private ShelledActivityBase _shell;

        /// <summary>
        /// String sets no input type, so the field keeps whatever the layout declares.
        /// </summary>
        public enum FieldType
        {
            String = 0,
            Integer = 1,
            Decimal = 2
        }

        private void HandleTextDialog(object sender, DialogClickEventArgs e)
        {
            // Android's dialog button constants are positive = -1, negative = -2 and neutral = -3.
            // They map to Option1, Option2 and Option3; any other code gives a null Option.
            var option = e.Which switch
            {
                -1 => (DialogOption?)DialogOption.Option1,
                -2 => DialogOption.Option2,
                -3 => DialogOption.Option3,
                _ => null
            };

            // The text is read at click time, so it reflects what the user typed.
            this.OnOptionSelected(new OptionSelectedResult() { Option = option, Input = _alertText?.Text });
        }
        public void AssignHost(ShelledActivityBase shell)
        {
            _shell = shell;
            OnAssignHost();
        }

        protected override bool ShowNative()
        {
            var view = LayoutInflater.From(_shell).Inflate(Resource.Layout.custom_alert_input_box, null);
            var messageText = view.FindViewById<FendavexTextView>(Resource.Id.alertMessage);
            _alertText = view.FindViewById<EditText>(Resource.Id.alertText);

            if (Message.HasValue())
            {
                messageText.Text = this.Message;
            }
            else
            {
                messageText.SetHeight(5.Dps());
            }

            if (HintText.HasValue())
            {
                _alertText.Hint = HintText;
            }

            // DefaultValue is written on every show, replacing any text left from an earlier show.
            _alertText.Text = DefaultValue;

            // Integer allows a leading minus sign; Decimal also allows a decimal point.
            if (fieldType == FieldType.Integer)
            {
                _alertText.InputType = InputTypes.ClassNumber | InputTypes.NumberFlagSigned;
            }
            else if (fieldType == FieldType.Decimal)
            {
                _alertText.InputType = InputTypes.ClassNumber | InputTypes.NumberFlagSigned | InputTypes.NumberFlagDecimal;
            }

            // A zero or negative MaxInputLength adds no filter. SetFilters replaces any filters
            // the layout set.
            if (MaxInputLength > 0)
            {
                _alertText.SetFilters(new IInputFilter[] { new InputFilterLengthFilter(MaxInputLength) });
            }

            // The builder's Show both creates and displays the dialog, and the returned instance
            // is kept for DismissNative.
            _alertDialog = new AlertDialog.Builder(DroidUtils.CurrentActivity)
                                          .SetTitle(Title)
                                          .SetView(view)
                                          .SetPositiveButton(Option1, HandleTextDialog)
                                          .SetNegativeButton(Option2, HandleTextDialog)
                                          .SetNeutralButton(Option3, HandleTextDialog)
                                          .SetCancelable(false)
                                          .Show();
            return true;
        }

        protected override void DismissNative()
        {
            if (_alertDialog == null)
            {
                return;
            }
            _alertDialog.Dismiss();
        }

        public override void OnDetachNative()
        {
            // DismissNative reads _alertDialog, so it runs before the field is cleared.
            if (_alertDialog != null)
            {
                DismissNative();
            }
            _alertDialog = null;

            _shell = null;

            base.OnDetachNative();
        }

        public string Title { get; set; }
        public string HintText { get; set; }
        public string Option1 { get; set; }
        public string Option2 { get; set; }
        public string Option3 { get; set; }
        public string DefaultValue { get; set; }
        public FieldType fieldType { get; set; }
        public int MaxInputLength { get; set; }
        public int MaxDecimalFractions { get; set; }
        public Action<OptionSelectedResult> OptionSelected { get; set; }

        EventThrottler OptionSelectedEventThrottler;
        public void OnOptionSelected(OptionSelectedResult result)
        {
            if (OptionSelectedEventThrottler == null)
            {
                OptionSelectedEventThrottler = new EventThrottler();
            }

            // A refused click is dropped with no callback and no recorded event.
            if (!OptionSelectedEventThrottler.TryEnter(500))
            {
                return;
            }

            // Only the typed text is recorded, not which button was pressed.
            this.RecordUIEvent(result?.Input, null);
            Dismiss();

            if (OptionSelected != null)
            {
                ScheduleInput(() => OptionSelected?.Invoke(result));
            }
        }
    }
}
