using System;
using System.Collections.ObjectModel;
using WELRORA.CondorDevices;
using WELRORA.Lib;

namespace WELRORA.TesterCondor
{
    public partial class TesterCondor
    {
        /// <summary>
        /// Degrees per radian, for showing rotational positions.
        /// </summary>
        protected const double radiansToDegree = 180.0 / Math.PI;

        /// <summary>
        /// Takes the axes from the stages: X and Y are axes 0 and 1 of the XY stage, Z and P axes
        /// 0 and 1 of the ZP stage, T axis 0 of the T stage. A missing stage or slot leaves its
        /// axis null; axes lists the present ones in the order X, Y, Z, P, T.
        /// </summary>
        private void fillAxes()
        {
            iAxisX = GetStageAxis(iDualStageXY, 0) as IAxisLinear;
            iAxisY = GetStageAxis(iDualStageXY, 1) as IAxisLinear;
            iAxisZ = GetStageAxis(iDualStageZP, 0) as IAxisLinear;
            iAxisP = GetStageAxis(iDualStageZP, 1) as IAxisRotational;
            iAxisT = GetStageAxis(iDualStageT, 0) as IAxisRotational;

            axes = new ObservableCollection<IAxis>();
            foreach (IAxis axis in new IAxis[] { iAxisX, iAxisY, iAxisZ, iAxisP, iAxisT })
            {
                if (axis != null)
                    axes.Add(axis);
            }
        }

        private static AxisParameters GetStageAxis(IDualStage stage, int index)
        {
            var board = stage as CondorControllerBoardDualStage;
            if ((board == null) || (board.Axes == null) || (index >= board.Axes.Length))
                return null;
            return board.Axes[index];
        }
    }
}
