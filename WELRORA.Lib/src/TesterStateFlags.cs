using System;

namespace WELRORA.Lib
{
    /// <summary>
    /// The tester state as bits, for the COM interface.
    /// </summary>
    [Flags]
    public enum TesterStateFlags
    {
        None = 0,
        Busy = 0x0001,
        Positioning = 0x0002,
        Homing = 0x0004,
        Initializing = 0x0008,
        Testing = 0x0010,
        SelectingSensor = 0x0020,
        JoysticksEnabled = 0x0040,
        MustBeHomed = 0x0080,
        MustBeInitialized = 0x0100,
        ToolProtectionError = 0x0200,
        CommunicationError = 0x0400,
        Error = 0x0800,
    }
}
