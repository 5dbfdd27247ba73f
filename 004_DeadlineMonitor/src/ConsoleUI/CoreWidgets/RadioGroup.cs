using DeadlineMonitor.ConsoleUI.Canvas;
using DeadlineMonitor.ConsoleUI.Core;
using DeadlineMonitor.ConsoleUI.Layout;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace DeadlineMonitor.ConsoleUI.CoreWidgets
{
    /// <summary>
    /// A widget that presents a collection of <see cref="ToggleButton"/> widgets such that
    /// only one button can be on at a time; other buttons will be turned off.
    /// 
    /// Internally group of buttons is represented by a <see cref="FlowLayout"/>.
    /// </summary>
    public class RadioGroup : Widget
    {
        /// <summary>
        /// Index of the option that was last chosen. It starts at 0, so the first option is on
        /// after construction. A repeat choice of the same option turns its button back off without
        /// changing this index.
        /// </summary>
        public int SelectedIndex
        {
            get { return _selectedOption; }
            private set { _selectedOption = value; }
        }

        private void MakeGroupChoice(int index)
        {
            // Choosing the current option again flips the button's state back. The button already
            // flipped itself before calling here, so it returns without queueing a redraw.
            if (index == SelectedIndex)
            {
                _buttons[SelectedIndex].IsOn = !_buttons[SelectedIndex].IsOn;
                return;
            }
            else
            {
                // Only the previous button is cleared here. The newly chosen button turned itself
                // on before this callback ran.
                _buttons[SelectedIndex].IsOn = false;
                SelectedIndex = index;
            }
            m_context.Manager.QueueRedraw();
        }

        override public int GetRecommendedHeight(int width)
        {
            return _layout.GetRecommendedHeight(width);
        }

        private List<ToggleButton> _buttons;
        private Widget _layout;
        private int _selectedOption;

        public RadioGroup(
            List<string> options,
            ToolkitContext ctx,
            Size size,
            Point origin)
            : base(ctx, size, origin, false)
            {
            _layout = new FlowLayout(m_context, WidgetSize, new(0, 0));

            _buttons = new List<ToggleButton>();

            for (int i = 0; i < options.Count; ++i)
            {
                // Copy the loop variable so that each lambda captures its own index, not the final
                // value of i.
                int optionIndex = i;
                ToggleButton button = new (options[i], () => MakeGroupChoice(optionIndex), ctx, new(0, 0));
                _buttons.Add(button);
                _layout.AddChild(button);
            }
            // Throws when options is empty, because index 0 does not exist.
            _buttons[SelectedIndex].IsOn = true;

            AddChild(_layout);
        }
    }
}
