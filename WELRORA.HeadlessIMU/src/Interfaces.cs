/*
 * Declares two callback interfaces, each with one parameterless Changed method; the measurement
 * window implements both to redraw.
 */
using System.Windows;
using System.Windows.Controls;
using WELRORA.ImuConstants;
using WELRORA.UtilsManaged;
using WELRORA.Lib;

namespace WELRORA.HeadlessIMU
{
    public interface IOptimizationParametersVelocityChanged
    {
        void Changed();
    }

    public interface IOptimizationParametersForceChanged
    {
        void Changed();
    }
}
