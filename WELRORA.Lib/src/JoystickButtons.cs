using System;

namespace WELRORA.Interfaces
{
    /// <summary>
    /// The buttons A to D of an input device.
    /// </summary>
    [Flags]
    public enum JoystickButtons
    {
        None = 0,
        ButtonA = 0x01,
        ButtonB = 0x02,
        ButtonC = 0x04,
        ButtonD = 0x08,
    }
}
