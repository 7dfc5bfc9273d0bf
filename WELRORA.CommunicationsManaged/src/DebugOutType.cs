namespace WELRORA.ImuConstants
{
    /// <summary>
    /// Which controller PASSTHRU_DEBUG_OUTPUT reports on.
    /// </summary>
    public enum DebugOutType : byte
    {
        /// <summary>The position controller of the pendulum.</summary>
        DebugOutTypePosPID = 0,
        /// <summary>The force controller of the spring.</summary>
        DebugOutTypeForcePID = 1,
    }
}
