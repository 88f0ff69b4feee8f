// Part of the stand-in for the Android platform API (no registry serves Mono.Android for .NET here).
using System;
using Android.Content;
using Android.StandIn;
using Android.Views;

namespace Android.App
{
    /// <summary>
    /// A dialog: Show puts it on screen (Android.StandIn.Host.ShowingDialogs), Dismiss and Cancel take it off,
    /// raising DismissEvent / CancelEvent.
    /// </summary>
    public class Dialog : Java.Lang.Object, IDialogInterface
    {
        public Dialog(Context context)
        {
            Context = context;
        }

        /// <summary>
        /// The theme id is dropped here; Android styles the dialog with it.
        /// </summary>
        public Dialog(Context context, int themeResId) : this(context)
        {
        }

        public Context Context { get; }

        public bool IsShowing { get; private set; }

        /// <summary>Whether back (and a tap outside) cancels it.</summary>
        public bool Cancelable { get; private set; } = true;

        public bool CanceledOnTouchOutside { get; private set; } = true;

        public View ContentView { get; private set; }

        public string Title { get; private set; }

        public event EventHandler CancelEvent;

        public event EventHandler DismissEvent;

        public event EventHandler ShowEvent;

        public void SetCancelable(bool flag) => Cancelable = flag;

        public void SetCanceledOnTouchOutside(bool cancel) => CanceledOnTouchOutside = cancel;

        public virtual void SetTitle(string title) => Title = title;

        public void SetContentView(View view) => ContentView = view;

        public void SetContentView(int layoutResID) => ContentView = LayoutInflater.From(Context).Inflate(layoutResID, null);

        public View FindViewById(int id) => ContentView?.FindViewById(id);

        public T FindViewById<T>(int id) where T : View => FindViewById(id) as T;

        public virtual void Show()
        {
            if (IsShowing)
                return;
            OnCreateIfNeeded();
            IsShowing = true;
            Host.DialogShown(this);
            ShowEvent?.Invoke(this, EventArgs.Empty);
        }

        bool created;

        void OnCreateIfNeeded()
        {
            if (created)
                return;
            created = true;
            OnCreate(null);
        }

        protected virtual void OnCreate(Android.OS.Bundle savedInstanceState)
        {
        }

        public virtual void Dismiss()
        {
            if (!IsShowing)
                return;
            IsShowing = false;
            Host.DialogHidden(this);
            DismissEvent?.Invoke(this, EventArgs.Empty);
        }

        public virtual void Cancel()
        {
            CancelEvent?.Invoke(this, EventArgs.Empty);
            Dismiss();
        }

        public void Hide()
        {
            if (!IsShowing)
                return;
            // This stub clears IsShowing on Hide, so a later Show raises ShowEvent again; Android
            // only makes the window invisible and keeps isShowing true.
            IsShowing = false;
            Host.DialogHidden(this);
        }
    }
}
