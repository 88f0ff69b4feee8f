/*
 * Adds the state common to interactive controls: a free data string, an index starting at -1, and
 * an Enabled value that EnabledFn overrides when set. Focus requests made before the control has a
 * native view are deferred until Attach.
 */
using System;
using Synotec.Common.Utils;
using Synotec.Mobile.UI;

namespace Synotec.Mobile.UI
{
    public abstract partial class VControl : VVisualElement
    {
        public VControl()
        {
            Index = -1;
            _Enabled = true;
        }

        public String Data { get; set; }

        public int Index { get; set; }

        protected bool _Enabled;
        public bool Enabled { get => EnabledFn == null ? _Enabled : EnabledFn(this); set => this.AssignAndSet(ref _Enabled, value); }
        public Func<VControl, bool> EnabledFn { get; set; }

        public override void Focus(bool showKeyboard = true)
        {
            if (!IsAttached)
            {
                _focusOnAttach = true;
                return;
            }
            if (IgnoreNativeCalls)
            {
                return;
            }
            // Clearing the flag keeps a later Attach from focusing again.
            _focusOnAttach = false;
            base.Focus(showKeyboard);
        }
    }
}
