using System;

namespace WELRORA.Interfaces
{
    /// <summary>
    /// The buttons held down changed; none means released.
    /// </summary>
    public class ButtonPressedEventArgs : EventArgs
    {
        public ButtonPressedEventArgs(JoystickButtons buttons)
        {
            Buttons = buttons;
        }

        public JoystickButtons Buttons { get; private set; }
    }
}
