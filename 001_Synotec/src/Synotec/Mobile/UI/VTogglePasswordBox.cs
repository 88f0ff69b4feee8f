/*
 * A password input that places a masked VPasswordBox and a plain VTextBox in one row, with an eye
 * image that swaps which of the two is shown. The two boxes are kept in step. Text, placeholder,
 * font size, handlers and limits are written to both. Each box's TextChanged copies its text into
 * the other before calling the caller's handler. Child controls are looked up by name through Find
 * on every access, so the names passed in the constructor must match the property names.
 */
using System;

namespace Synotec.Mobile.UI
{

    public class VTogglePasswordBox : VLayout
    {
        private Action<string> _textChanged;

        /// <summary>
        /// Each access runs Find with the property name, which matches the name given to each child
        /// when it is constructed.
        /// </summary>
        private VPasswordBox PasswordBox => Find<VPasswordBox>(nameof(PasswordBox));
        private VTextBox TextBox => Find<VTextBox>(nameof(TextBox));
        private VImage ToggleButton => Find<VImage>(nameof(ToggleButton));

        public VTogglePasswordBox()
        {
            Flex = new FlexSettings { Height = 44f, Justify = FlexAlign.Center };
            CornerRadius = VirtualUI.S.CornersAll;
            BgColor = "#FFFFFF";
            Add(
                new VPasswordBox(nameof(PasswordBox))
                {
                    Flex = { Grow = 1, Margin = FlexExtensions.All(1) }
                },
                new VTextBox(nameof(TextBox))
                {
                    Visible = false,
                    Flex = { Grow = 1, Margin = FlexExtensions.All(1) },
                },
                new VImage(nameof(ToggleButton))
                {
                    PathFn = (_) => PasswordBox.Visible ? "Assets/EyeSolid.png" : "Assets/EyeSlashSolid.png",
                    Tapped = () =>
                    {
                        // The masked box takes the text box's old visibility, then the text box
                        // flips. Starting with the masked box shown, one tap shows the plain box
                        // and the next tap hides it again.
                        PasswordBox.Visible = TextBox.Visible;
                        TextBox.Visible = !TextBox.Visible;

                        // Focus moves to whichever box is now visible.
                        if (PasswordBox.Visible)
                            PasswordBox.Focus();

                        if (TextBox.Visible)
                            TextBox.Focus();

                        UpdateUI();
                    },
                    Visible = true,
                    Flex = { Margin = new FlexSpacing(0, 14, 7, 14), Shrink = 0 }
                }
            );
        }

        public VTogglePasswordBox(string name) : this()
        {
            Name = name;
        }

        public void Reset()
        {
            // Reset acts only when the plain box is showing; it switches back to the masked box
            // without changing focus.
            if (!TextBox.Visible)
                return;

            PasswordBox.Visible = TextBox.Visible;
            TextBox.Visible = !TextBox.Visible;
        }

        public string Text
        {
            // Reads only the password box, which relies on TextChanged and the setters to keep
            // both boxes in step.
            get => PasswordBox.Text;
            set => PasswordBox.Text = TextBox.Text = value;
        }

        public string Placeholder
        {
            get => PasswordBox.Placeholder;
            set => PasswordBox.Placeholder = TextBox.Placeholder = value;
        }

        public Func<VTextBox, string> PlaceholderFn
        {
            get => PasswordBox.PlaceholderFn;
            set => PasswordBox.PlaceholderFn = TextBox.PlaceholderFn = value;
        }

        public int FontSize
        {
            get => PasswordBox.FontSize;
            set => PasswordBox.FontSize = TextBox.FontSize = value;
        }

        public Action<string> TextChanged
        {
            // A new wrapper delegate is built on every read. It copies the text into the box that
            // is not visible, which is the one not being edited, then calls the stored handler,
            // which may be null.
            get => (text) =>
            {
                if (PasswordBox.Visible)
                    TextBox.Text = text;
                else
                    PasswordBox.Text = text;

                _textChanged?.Invoke(text);
            };
            set
            {
                _textChanged = value;
                // Installs the wrapper on both boxes, so assigning null still wires up the
                // mirroring, just with no outer handler.
                PasswordBox.TextChanged = TextBox.TextChanged = TextChanged;
            }
        }

        public void Set(string text = null, string placeholder = null, Func<VTextBox, string> placeholderFn = null, int? fontSize = default, Action<string> textChanged = null,
            Action completed = null, Action editStarted = null, Action editEnded = null, bool? visible = null,
            Func<VVisualElement, bool> visibleFn = null, Func<VControl, bool> enabledFn = null, int? maxLength = default,
            bool? disablePredictiveSpelling = default)
        {
            // When text is null, the password box's current text is also copied into the text box.
            PasswordBox.Text = TextBox.Text = text ?? PasswordBox.Text;
            Placeholder = placeholder ?? Placeholder;
            PlaceholderFn = placeholderFn ?? PlaceholderFn;
            FontSize = fontSize ?? FontSize;
            // Always reassigns TextChanged, so both boxes get the mirroring wrapper even when no
            // handler is passed.
            TextChanged = textChanged ?? _textChanged;
            PasswordBox.EditStarted = TextBox.EditStarted = editStarted ?? PasswordBox.EditStarted;
            PasswordBox.EditEnded = TextBox.EditEnded = editEnded ?? PasswordBox.EditEnded;
            Visible = visible ?? Visible;
            VisibleFn = visibleFn ?? VisibleFn;
            PasswordBox.EnabledFn = TextBox.EnabledFn = enabledFn ?? PasswordBox.EnabledFn;
            PasswordBox.Completed = TextBox.Completed = completed ?? PasswordBox.Completed;
            PasswordBox.MaxLength = TextBox.MaxLength = maxLength ?? PasswordBox.MaxLength;
            PasswordBox.DisablePredictiveSpelling = TextBox.DisablePredictiveSpelling = disablePredictiveSpelling ?? PasswordBox.DisablePredictiveSpelling;
        }

        public override void Focus(bool showKeyboard = true)
        {
            // After the base focus call, only the password box is focused. When the plain box is
            // showing, it gets no focus here.
            base.Focus(showKeyboard);
            if (PasswordBox.Visible)
                PasswordBox.Focus();
        }
    }
}
