/*
 * Shows a modal progress dialog carrying the element's message, reusing one native ProgressDialog
 * across shows. ShowNative and DismissNative take the same lock. ShowNative either updates and
 * re-shows the existing dialog or creates one from the shell given to AssignHost. Dismiss clears
 * IsShowing and queues a "Dismiss" native call, which InvokeNative routes to DismissNative when
 * the base does not handle it. UpdateUI shows the indicator again while IsShowing is set, pushing
 * property changes into the open dialog.
 */
using Android.App;
using Android.Content;
using Android.Widget;
using Android.Speech;
using Android.Runtime;
using Android.Graphics;
using Android.Views;

using System;

using SyneLix.Activities;
using SyneLix.Utils;
using SyneLix.UI;

namespace Synotec.Mobile.UI
{
    public class VLoadingIndicator : VDialog
    {

        private Android.App.ProgressDialog _progressDialog;
        private ShelledActivityBase _shell;

        private object _semaphore = new object();

        /// <summary>
        /// A user cancel closes only the native dialog; IsShowing is not changed here.
        /// </summary>
        private void HandleLoadingCancel(object sender, EventArgs e)
        {
            this.DismissNative();
        }

        public void AssignHost(ShelledActivityBase shell)
        {
            this._shell = shell;
            this.OnAssignHost();
        }

        protected override bool ShowNative()
        {    
            lock(_semaphore)   
            {
                // An existing dialog is reused: its message is replaced, and it is shown only if
                // it was hidden.
                if (_progressDialog != null)
                {
                    _progressDialog.SetMessage(this.Message);
                    if (!_progressDialog.IsShowing)
                        _progressDialog.Show();
                    return true;
                }
                else if (_shell == null)
                {
                    // Without a host there is no context to create the dialog, so the show reports
                    // failure.
                    return false;
                }
                else if (this.CanUserCancel)
                {
                    // Creates an indeterminate dialog with an empty title that the user can
                    // cancel, calling HandleLoadingCancel.
                    _progressDialog = Android.App.ProgressDialog.Show(_shell, string.Empty, this.Message, true, true, HandleLoadingCancel);  
                }
                else
                {
                    _progressDialog = Android.App.ProgressDialog.Show(this._shell, string.Empty, this.Message);
                }
            }

            return true;
        }

        protected override void DismissNative()
        {            
            lock (_semaphore)   
            {
                // The dialog is hidden but kept, so the next ShowNative reuses it.
                if (_progressDialog != null && _progressDialog.IsShowing)
                {
                    _progressDialog.Dismiss();
                }
            }

        }

        public override void OnDetachNative()
        {
            // The dialog is closed before the reference is dropped, so it does not stay on screen.
            if (_progressDialog != null && _progressDialog.IsShowing)
            {
                this.DismissNative();
            }
            _progressDialog = null;

            _shell = null;

            base.OnDetachNative();
       }

        public string Title { get; set; }
        public bool CanUserCancel { get; set; } = false;

        /// <summary>
        /// A successful UI update shows the indicator again while it is meant to be showing, so
        /// property changes appear on screen at once.
        /// </summary>
        public override bool UpdateUI(bool updateAllProps = false)
        {
            if (!base.UpdateUI(updateAllProps))
            {
                return false;
            }

            if (this.IsShowing)
            {
                this.Show();
            }

            return true;
        }

        public override void Dismiss()
        {
            // IsShowing is cleared first so a following UpdateUI does not show the indicator
            // again.
            this.IsShowing = false;
            QueueNativeCall("Dismiss");
        }

        public override bool InvokeNative(object[] parameters, string methodName)
        {
            // The base class gets the first chance to handle a queued call; only "Dismiss" is
            // handled here.
            if (base.InvokeNative(parameters, methodName))
            {
                return true;
            }

            if (methodName == "Dismiss")
            {
                DismissNative();
                return true;
            }

            return false;
        }
    }
}
