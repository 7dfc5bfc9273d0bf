using System;

namespace WELRORA.ImuConstants
{
    /// <summary>
    /// The 24-bit status word of the impact measurement unit (reply to PASSTHRU_READ_STATUS). The
    /// PID debug records carry it as well: their position and spring responses end on
    /// PENDLE_DONE (1024) and SPARE0 (65536).
    /// </summary>
    [Flags]
    public enum ImuStatusFlags
    {
        STATUS_NONE = 0,
        STATUS_PENDLE_MOTOR = 0x000001,
        STATUS_SPRING_MOTOR = 0x000002,
        STATUS_CLUTCH = 0x000004,
        /// <summary>The pendulum has reached its target position.</summary>
        STATUS_PENDLE_DONE = 0x000400,
        /// <summary>The home latch: set by the unit, cleared by the host.</summary>
        STATUS_FLT_HLTCH = 0x001000,
        /// <summary>The spring force has reached its set point.</summary>
        STATUS_SPARE0 = 0x010000,
        /// <summary>First power-on: the unit must be homed.</summary>
        STATUS_FT_POWER_ON = 0x800000,
    }
}
