using System.ComponentModel;
using System.Windows.Controls;

namespace WELRORA.CondorDevices
{
    /// <summary>
    /// A board driving two axes (XY, Z and P, or T alone).
    /// </summary>
    public interface IDualStage
    {
        event ProgressChangedEventHandler ProgressChanged;

        /// <summary>
        /// Stops both axes at once.
        /// </summary>
        void Abort();

        void EnableAxes(bool enable);

        /// <summary>
        /// Lowers the motor current while the axes stand still.
        /// </summary>
        void EnterLowPowerMode();

        UserControl GetUserControlDualStage();

        /// <summary>
        /// Homes both axes; returns when they are at 0.
        /// </summary>
        void HomeAllAxes();

        /// <summary>
        /// Moves the axes at constant velocity; each value from -1 to 1 is a fraction of the
        /// axis' velocity, 0 stops it.
        /// </summary>
        void MoveConstantVelocity(double v0, double v1);

        /// <summary>
        /// Clears the stop the boards latched when tool protection stopped the axes.
        /// </summary>
        void RecoverFromToolProtectionError();

        /// <summary>
        /// Moves both linear axes at once and returns when both stopped; false when a position
        /// was refused.
        /// </summary>
        bool SetAbsPositionsLinearAxes(double pos0, double pos1);

        /// <summary>
        /// Reads the positions of both axes from the board.
        /// </summary>
        void UpdatePosition();

        /// <summary>
        /// Reads the positions only while an axis moves.
        /// </summary>
        void UpdateStatusIfActive();
    }
}
