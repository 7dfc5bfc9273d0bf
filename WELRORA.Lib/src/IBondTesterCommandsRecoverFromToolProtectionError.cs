namespace WELRORA.Lib
{
    /// <summary>
    /// Getting the tool free after the tool protection stopped the axes.
    /// </summary>
    public interface IBondTesterCommandsRecoverFromToolProtectionError
    {
        void RecoverFromToolProtectionError();

        /// <summary>
        /// Moves the axis back by the distance (m) at the velocity (m/s).
        /// </summary>
        void RecoverFromToolProtectionError(EnLinearAxis axis, double backupDistance, double backupVelocity);

        double GetCurrentForce();

        void NullADConverter();
    }
}
