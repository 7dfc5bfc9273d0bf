namespace WELRORA.ImuConstants
{
    /// <summary>
    /// Parameter of PASSTHRU_CLEAR_PARAMETERS: which part of the unit's state is stopped and
    /// cleared. One value per request; the values do not combine.
    /// </summary>
    public enum ImuCommandsStopClearFlags : byte
    {
        /// <summary>Clears nothing; sent to confirm a newly started move.</summary>
        STOPCLEAR_NONE = 0,
        /// <summary>Ends the measurement (its trigger and brake positions, samples and status) and clears the home latch.</summary>
        STOPCLEAR_ALL = 1,
        /// <summary>Clears the home latch and nulls the coarse position count.</summary>
        STOPCLEAR_FLT_HLTCH = 2,
        /// <summary>Ends the measurement (its trigger and brake positions, samples and status).</summary>
        STOPCLEAR_MEASUREMENT = 3,
    }
}
