using System.ComponentModel;

namespace WELRORA.Lib
{
    /// <summary>
    /// A rotational axis; positions in radians.
    /// </summary>
    public interface IAxisRotational : IAxis
    {
        double PositionRotational { get; }
        double RotationalWorkAreaMin { get; }
        double RotationalWorkAreaMax { get; }
        bool Active { get; }

        event ProgressChangedEventHandler ProgressChanged;

        /// <summary>
        /// Moves to the position and returns when it is reached.
        /// </summary>
        void SetAbsPositionRotational(double position);

        void Home();
    }
}
