/*
 * Turns a measurement-unit description into a concrete unit bound to the hardware interfaces given
 * to the constructor. IMU and SMU get the head and ADC. RMU and PMU also get the rotational axis.
 * A null description gives null, and any unmapped description type throws.
 */
using System;
using System.Globalization;
using System.Runtime.InteropServices;
using WELRORA.Lib;
using WELRORA.CondorDevices;

namespace WELRORA.TesterCondor
{
    /// <summary>
    /// Class to generate the appropriate IMU of the current type
    /// </summary>
    [ComVisible(false)]
    public class MUFactory : IMUFactory
    {
        IHead iHead;
        IAdc iAdc;
        /// <summary>
        /// May be used only by RMU and PMU.
        /// </summary>
        IAxisRotational iAxisP;

        public MUFactory(IHead controllerBoardHead, IAdc controllerBoardAdc, IAxisRotational iAxisP)
        {
            this.iHead = controllerBoardHead;
            this.iAdc = controllerBoardAdc;
            this.iAxisP = iAxisP;
        }

        #region IMUFactory Members

        public IMeasurementUnit GetMeasurementUnit(BaseMUInfo muInfo)
        {
            if (muInfo == null)
                return null;

            // The checks run in order, so a subclass of one of these info types gets the first
            // unit it matches.
            if (muInfo is MUInfoIMU)
                return new IMU((MUInfoIMU)muInfo, iHead, iAdc);
            if (muInfo is MUInfoRMU)
                return new RMU((MUInfoRMU)muInfo, iHead, iAdc, iAxisP);
            if (muInfo is MUInfoPMU)
                return new PMU((MUInfoPMU)muInfo, iHead, iAdc, iAxisP);
            if (muInfo is MUInfoSMU)
                return new SMU((MUInfoSMU)muInfo, iHead, iAdc);
            

            // Reached for any other BaseMUInfo subtype. The message names the runtime type,
            // formatted with the invariant culture.
            throw new ImuTypeNotSupportedException(String.Format(CultureInfo.InvariantCulture, "Specific support for {0} not yet implemented, falling back to default", muInfo.GetType().Name));
        }

        #endregion
    }
}
