/*
 * Passes one joystick's two deflections to event handlers. The private setters mean the values can
 * only be set in the constructor.
 */
using System;

namespace WELRORA.Interfaces
{
    /// <summary>
    /// A joystick moved; deflections from -1 to 1.
    /// </summary>
    public class JoystickChangedEventArgs : EventArgs
    {
        public JoystickChangedEventArgs(double leftRight, double upDown)
        {
            LeftRight = leftRight;
            UpDown = upDown;
        }

        public double LeftRight { get; private set; }
        public double UpDown { get; private set; }
    }
}
