using System.ComponentModel;

namespace WELRORA.Lib
{
    /// <summary>
    /// A linear axis; positions in m, velocities in m/s.
    /// </summary>
    public interface IAxisLinear : IAxis
    {
        double PositionLinear { get; }
        double LinearWorkAreaMin { get; }
        double LinearWorkAreaMax { get; }
        bool Active { get; }

        event ProgressChangedEventHandler ProgressChanged;

        /// <summary>
        /// Moves to the position and returns when it is reached.
        /// </summary>
        void SetAbsPositionLinear(double position);

        void SetAbsPositionLinear(double position, double velocity);

        void Home();
    }
}
