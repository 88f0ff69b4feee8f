/*
 * Shows a modal list-style alert whose rows are the dialog's options, and turns a tapped row into
 * an option index for the caller. ShowNative puts Option1, plus Option2 and Option3 only when they
 * have a value, into an array. BuildDialog inflates and styles the layout, binds the array to the
 * list and subscribes the row-click handler. The handler unsubscribes, converts the row position
 * back to an option index and passes it to OnOptionSelected. That method throttles repeat taps,
 * records a UI event, dismisses the dialog and schedules the OptionSelected callback. The shell
 * given to AssignHost is the context used to build the dialog.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Views;
using Android.Widget;
using Android.App;
using Android.Content;
using SyneLix.Activities;
using SyneLix.UI;
using SyneLix.Utils;
using Synotec.Common.Utils;

namespace Synotec.Mobile.UI
{
    public class VDialogBox : VDialog
    {
        private Android.App.AlertDialog _alertDialog;
        private Android.Widget.ListView _listView;
        private ShelledActivityBase _shell;

        /// <summary>
        /// Inflates the layout with no parent and stores the list in _listView as a side effect.
        /// The dialog cannot be cancelled, so it closes only through a row tap or a Dismiss call.
        /// </summary>
        private AlertDialog BuildDialog(Context context, string[] options)
        {
            var view = LayoutInflater.From(context).Inflate(Resource.Layout.custom_list_alert_box, null);

            var titleTextView = view.FindViewById<FendavexTextView>(Resource.Id.alertTitle);
            titleTextView.Text = this.Title;
            titleTextView.Gravity = GravityFlags.Start;
            titleTextView.SetTextColor(Android.Graphics.Color.Black);
            // Sizes are converted with Dps; the title has no bottom padding, so the message sits
            // directly beneath it.
            titleTextView.SetPadding(15.Dps(), 10.Dps(), 15.Dps(), 0.Dps());
            ((titleTextView.LayoutParameters as LinearLayout.LayoutParams) ?? new LinearLayout.LayoutParams(LinearLayout.LayoutParams.MatchParent, LinearLayout.LayoutParams.WrapContent)).SetMargins(0.Dps(), 0.Dps(), 0.Dps(), 0.Dps());

            var messageTextView = view.FindViewById<FendavexTextView>(Resource.Id.alertMessage);
            // An empty message is not hidden. Its view is shrunk to 5dp so it still spaces the
            // title from the list.
            if (string.IsNullOrEmpty(this.Message))
            {
                messageTextView.SetHeight(5.Dps());
            }
            else
            {
                messageTextView.TextAlignment = TextAlignment.Gravity;
                messageTextView.Text = this.Message;
                messageTextView.Gravity = GravityFlags.Start;
            }
            messageTextView.SetPadding(15.Dps(),0.Dps(), 15.Dps(), 5.Dps());
            // Adds 5 pixels to each line and scales line height by 0.75, so multi-line messages
            // sit tighter than the default.
            messageTextView.SetLineSpacing(5, .75f);
            ((messageTextView.LayoutParameters as LinearLayout.LayoutParams) ?? new LinearLayout.LayoutParams(LinearLayout.LayoutParams.MatchParent, LinearLayout.LayoutParams.WrapContent)).SetMargins(0.Dps(), 0.Dps(), 0.Dps(), 5.Dps());

            _listView = view.FindViewById<ListView>(Resource.Id.alertList);
            _listView.Adapter = new AlertsButtonAdapter(context, options);
            _listView.SetPadding(0.Dps(), 5.Dps(), 0.Dps(), 5.Dps());
            // The transparent selector and zero divider leave row appearance entirely to
            // AlertsButtonAdapter.
            _listView.Selector = new Android.Graphics.Drawables.ColorDrawable(Android.Graphics.Color.Transparent);
            _listView.DividerHeight = 0;
            // The handler is attached on every build and removed again on the first tap or in
            // OnDetachNative, so a rebuilt dialog never holds two subscriptions.
            _listView.ItemClick += HandleListViewItemClick;

            var cancelBuilder = new AlertDialog.Builder(context);
            // Disables the back button and outside taps, so the user must pick an option.
            cancelBuilder.SetCancelable(false);
            cancelBuilder.SetView(view);
            return cancelBuilder.Create();
        }

        /// <summary>
        /// List positions are mapped back to option indices, because ShowNative skips an empty
        /// Option2 and then lists Option3 at position 1.
        /// </summary>
        private void HandleListViewItemClick(object sender, AdapterView.ItemClickEventArgs e)
        {
            // Unsubscribing before anything else means a quick second tap on the same list no
            // longer reaches this handler.
            if (_listView != null)
            {
                _listView.ItemClick -= HandleListViewItemClick;
            }

            _listView = null;

            var option = e.Position;
            // Position 0 is always Option1. When Option2 is empty, the list is [Option1, Option3],
            // so position 1 becomes index 2 and OnOptionSelected reads Option3.
            if (option == 1 && !Option2.HasValue())
            {
                option = 2;
            }
            OnOptionSelected(option);
        }

        public void AssignHost(ShelledActivityBase shell)
        {
            _shell = shell;
            OnAssignHost();
        }

        protected override bool ShowNative()
        {
            // Option1 is added even when it is empty, so the list always has at least one row.
            var options = new List<string>() { Option1 };

            if (Option2.HasValue())
            {
                options.Add(Option2);
            }
            if (Option3.HasValue())
            {
                options.Add(Option3);
            }

            // The dialog instance is kept so DismissNative and OnDetachNative can close it later.
            _alertDialog = this.BuildDialog(_shell, options.ToArray());
            _alertDialog.Show();

            return true;
        }

        protected override void DismissNative()
        {
            // Calling Dismiss before any show does nothing.
            if (_alertDialog == null)
            {
                return;
            }
            _alertDialog.Dismiss();
        }

        public override void OnDetachNative()
        {
            if (_listView != null)
            {
                _listView.ItemClick -= HandleListViewItemClick;
            }
            _listView = null;

            // DismissNative must run before _alertDialog is cleared, because it reads that field.
            if (_alertDialog != null)
            {
                DismissNative();
            }
            _alertDialog = null;

            _shell = null;

            base.OnDetachNative();
        }

        public string Title { get; set; }
        public string Option1 { get; set; }
        public string Option2 { get; set; }
        public string Option3 { get; set; }
        public Action<int> OptionSelected { get; set; }

        /// <summary>
        /// The throttler is created on first use and belongs to this dialog instance.
        /// </summary>
        EventThrottler OptionSelectedEventThrottler;
        public void OnOptionSelected(int option)
        {
            if (OptionSelectedEventThrottler == null)
            {
                OptionSelectedEventThrottler = new EventThrottler();
            }

            // When the throttler refuses entry, the tap is dropped and the dialog is shown again
            // instead of being dismissed.
            if (!OptionSelectedEventThrottler.TryEnter(500))
            {
                Show();
                return;
            }

            // Only indices 0 to 2 map to option text; any other index records empty text.
            var optionText = option switch
            {
                0 => this.Option1,
                1 => this.Option2,
                2 => this.Option3,
                _ => string.Empty
            };

            // The label is built lazily: Title "Sync" with option 0 "Retry" records "Sync -
            // Retry".
            this.RecordUIEvent(option, () => this.Title + " - " + optionText);
            // The dialog is dismissed before the callback is scheduled, so the callback runs with
            // the dialog already closed.
            Dismiss();

            if (OptionSelected != null)
            {
                // The null-conditional covers OptionSelected being cleared between scheduling and
                // running.
                ScheduleInput(() => OptionSelected?.Invoke(option));
            }
        }
    }
}
