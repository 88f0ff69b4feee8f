using System;
using Android.Views;

namespace SyneLix.Utils
{
    /// <summary>
    /// Runs an action when the given key is released on the view, and consumes that key.
    /// </summary>
    public class KeyListener : Java.Lang.Object, View.IOnKeyListener
    {
        private readonly Action _action;
        private readonly Keycode _keycode;

        public KeyListener(Action action, Keycode keycode)
        {
            _action = action;
            _keycode = keycode;
        }

        public bool OnKey(View v, Keycode keyCode, KeyEvent e)
        {
            if (keyCode != _keycode)
                return false;
            if (e?.Action == KeyEventActions.Up)
                _action?.Invoke();
            return true;
        }
    }
}
