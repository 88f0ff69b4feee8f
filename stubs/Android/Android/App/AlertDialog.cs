// Part of the stand-in for the Android platform API (no registry serves Mono.Android for .NET here).
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Android.Views;

namespace Android.App
{
    /// <summary>
    /// A dialog with a title, a message or a custom view, an item list and up to three buttons. The host presses a
    /// button with <see cref="PerformButtonClick"/> (the listener runs, then the dialog is dismissed, as on Android) and
    /// picks list items with <see cref="PerformItemClick"/>.
    /// </summary>
    public class AlertDialog : Dialog
    {
        readonly Dictionary<int, (string Text, EventHandler<DialogClickEventArgs> Handler)> buttons = new Dictionary<int, (string, EventHandler<DialogClickEventArgs>)>();

        protected AlertDialog(Context context) : base(context)
        {
        }

        protected AlertDialog(Context context, int themeResId) : base(context, themeResId)
        {
        }

        public string Message { get; private set; }

        public View View { get; private set; }

        /// <summary>Items of a plain or multi-choice list (null when there is none).</summary>
        public string[] Items { get; internal set; }

        /// <summary>Checked state of a multi-choice list's items.</summary>
        public bool[] CheckedItems { get; internal set; }

        internal EventHandler<DialogClickEventArgs> ItemHandler { get; set; }

        internal EventHandler<DialogMultiChoiceClickEventArgs> MultiChoiceHandler { get; set; }

        public void SetMessage(string message) => Message = message;

        public void SetView(View view) => View = view;

        public void SetButton(int whichButton, string text, EventHandler<DialogClickEventArgs> handler) => buttons[whichButton] = (text, handler);

        public void SetButton(string text, EventHandler<DialogClickEventArgs> handler) => SetButton((int)DialogButtonType.Positive, text, handler);

        public void SetButton2(string text, EventHandler<DialogClickEventArgs> handler) => SetButton((int)DialogButtonType.Negative, text, handler);

        public void SetButton3(string text, EventHandler<DialogClickEventArgs> handler) => SetButton((int)DialogButtonType.Neutral, text, handler);

        /// <summary>The shown buttons' texts by 'which' (-1 positive, -2 negative, -3 neutral); as on Android, a button without text is not shown.</summary>
        public IReadOnlyDictionary<int, string> ButtonTexts => buttons.Where(b => !string.IsNullOrEmpty(b.Value.Text)).ToDictionary(b => b.Key, b => b.Value.Text);

        /// <summary>Presses a button: its listener runs with this 'which', then the dialog is dismissed. False when there is no such button.</summary>
        public bool PerformButtonClick(int which)
        {
            if (!buttons.TryGetValue(which, out var b) || string.IsNullOrEmpty(b.Text))
                return false;
            b.Handler?.Invoke(this, new DialogClickEventArgs(which));
            Dismiss();
            return true;
        }

        /// <summary>Clicks an item of the list: a multi-choice item toggles (dialog stays), a plain item runs its listener and dismisses.</summary>
        public bool PerformItemClick(int index)
        {
            if (Items == null || index < 0 || index >= Items.Length)
                return false;
            if (CheckedItems != null)
            {
                CheckedItems[index] = !CheckedItems[index];
                MultiChoiceHandler?.Invoke(this, new DialogMultiChoiceClickEventArgs(index, CheckedItems[index]));
                return true;
            }
            ItemHandler?.Invoke(this, new DialogClickEventArgs(index));
            Dismiss();
            return true;
        }

        /// <summary>Builds an AlertDialog.</summary>
        public class Builder : Java.Lang.Object
        {
            readonly Context context;
            string title, message;
            View view;
            bool cancelable = true;
            string[] items;
            bool[] checkedItems;
            EventHandler<DialogClickEventArgs> itemHandler;
            EventHandler<DialogMultiChoiceClickEventArgs> multiHandler;
            EventHandler cancelHandler, dismissHandler;
            readonly List<(int, string, EventHandler<DialogClickEventArgs>)> buttonList = new List<(int, string, EventHandler<DialogClickEventArgs>)>();

            public Builder(Context context)
            {
                this.context = context;
            }

            /// <summary>
            /// The theme id is ignored in this stub, and Create builds the dialog without it; on
            /// Android the builder applies that theme to the dialog it creates.
            /// </summary>
            public Builder(Context context, int themeResId) : this(context)
            {
            }

            public Context Context => context;

            public Builder SetTitle(string title)
            {
                this.title = title;
                return this;
            }

            public Builder SetMessage(string message)
            {
                this.message = message;
                return this;
            }

            public Builder SetView(View view)
            {
                this.view = view;
                return this;
            }

            public Builder SetView(int layoutResId)
            {
                // The layout is inflated here, when SetView is called, with no parent; Android
                // keeps the layout id and inflates it when the dialog sets up its content.
                view = LayoutInflater.From(context).Inflate(layoutResId, null);
                return this;
            }

            /// <summary>
            /// This stub ignores all three icon setters; on Android they set the icon shown beside
            /// the title.
            /// </summary>
            public Builder SetIcon(int iconId) => this;

            public Builder SetIcon(Android.Graphics.Drawables.Drawable icon) => this;

            public Builder SetIconAttribute(int attrId) => this;

            public Builder SetCancelable(bool cancelable)
            {
                this.cancelable = cancelable;
                return this;
            }

            public Builder SetPositiveButton(string text, EventHandler<DialogClickEventArgs> handler)
            {
                buttonList.Add(((int)DialogButtonType.Positive, text, handler));
                return this;
            }

            public Builder SetNegativeButton(string text, EventHandler<DialogClickEventArgs> handler)
            {
                buttonList.Add(((int)DialogButtonType.Negative, text, handler));
                return this;
            }

            public Builder SetNeutralButton(string text, EventHandler<DialogClickEventArgs> handler)
            {
                buttonList.Add(((int)DialogButtonType.Neutral, text, handler));
                return this;
            }

            public Builder SetItems(string[] items, EventHandler<DialogClickEventArgs> handler)
            {
                this.items = items;
                checkedItems = null;
                itemHandler = handler;
                return this;
            }

            public Builder SetMultiChoiceItems(string[] items, bool[] checkedItems, EventHandler<DialogMultiChoiceClickEventArgs> handler)
            {
                this.items = items;
                this.checkedItems = checkedItems ?? new bool[items?.Length ?? 0];
                multiHandler = handler;
                return this;
            }

            public Builder SetOnCancelListener(IDialogInterfaceOnCancelListener listener)
            {
                cancelHandler = listener == null ? null : (s, e) => listener.OnCancel((IDialogInterface)s);
                return this;
            }

            public Builder SetOnDismissListener(IDialogInterfaceOnDismissListener listener)
            {
                dismissHandler = listener == null ? null : (s, e) => listener.OnDismiss((IDialogInterface)s);
                return this;
            }

            public AlertDialog Create()
            {
                var d = new AlertDialog(context);
                d.SetTitle(title);
                d.SetMessage(message);
                d.SetView(view);
                d.SetCancelable(cancelable);
                d.Items = items;
                d.CheckedItems = checkedItems;
                d.ItemHandler = itemHandler;
                d.MultiChoiceHandler = multiHandler;
                foreach (var (which, text, handler) in buttonList)
                    d.SetButton(which, text, handler);
                if (cancelHandler != null)
                    d.CancelEvent += cancelHandler;
                if (dismissHandler != null)
                    d.DismissEvent += dismissHandler;
                return d;
            }

            public AlertDialog Show()
            {
                var d = Create();
                d.Show();
                return d;
            }
        }
    }
}
