using DeadlineMonitor.ConsoleUI.Canvas;
using DeadlineMonitor.ConsoleUI.Core;
using System;
using System.Linq;

namespace DeadlineMonitor.ConsoleUI.CoreWidgets
{
    /// <summary>
    /// A widget that represents an editable line of text as input from the user.
    /// Tab is not consumed by this widget, so users can still tab out of it to follow the widget tree;
    /// Enter invokes the given action and other printable keypresses edit the text.
    /// </summary>
    public class TextInput : Widget
    {
        private const int _minHeight = 1;
        private const string _placeHolderText = "";

        private Action _onPress;
        private string _text = _placeHolderText;

        public TextInput(ToolkitContext context, Point origin, Action onPress) : base(context, new Size(_placeHolderText.Length, 1), origin, true)
        {
            if (onPress == null)
            {
                throw new ArgumentNullException("onPress", "onPress must not be null");
            }
            else
            {
                _onPress = onPress;
            }
            // The input starts empty. Its initial width is the placeholder length.
            _text = _placeHolderText;
        }

        public string Text
        {
            get { return _text; }
            set
            {
                if (value == null)
                {
                    throw new ArgumentNullException("value", "Text cannot be null");
                }
                else if (_text != value)
                {
                    _text = value;
                    // The widget's width follows the text, so the text decides its own layout
                    // size.
                    WidgetSize = new(_text.Length, _minHeight);
                    m_context.Manager.QueueRedraw();
                }
            }
        }

        protected override void OnDraw(ICanvas canvas)
        {
            canvas.CursorPosition = Origin;
            if (Text.Length > 0)
            {
                canvas.Write(Text, InFocus);
            }
            else
            {
                // An empty input still draws one cell so that the focus highlight stays visible.
                canvas.Write(" ", InFocus);
            }
        }

        protected override bool OnKeypress(ConsoleKeyInfo key)
        {
            // Ctrl combinations and keys with no character pass up the tree, so global keys still
            // work while typing.
            if ((key.Modifiers & ConsoleModifiers.Control) != 0)
            {
                return false;
            }

            if (key.KeyChar == '\0')
            {
                return false;
            }

            switch (key.Key)
            {
                case ConsoleKey.Tab:
                    // Not consumed, so RootPane can move focus.
                    return false;
                case ConsoleKey.Enter:
                    _onPress?.Invoke();
                    return true;
                default:
                    break;
            }
            _HandleTextInput(key);
            return true;
        }

        private void _HandleTextInput(ConsoleKeyInfo key)
        {
            switch (key.Key)
            {
                case ConsoleKey.Backspace:
                    if (Text.Length > 0)
                    {
                        // Removes one UTF-16 char. Nothing happens when the text is empty.
                        Text = Text.Substring(0, Text.Length - 1);
                    }
                    break;
                default:
                    // Every other printable key is appended, including space; control characters
                    // such as Escape's are not.
                    if (!char.IsControl(key.KeyChar))
                    {
                        Text += key.KeyChar;
                    }
                    break;
            }
        }
    }
}
