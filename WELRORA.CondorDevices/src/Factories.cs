using System;
using System.Collections.Generic;

namespace WELRORA.CondorDevices
{
    /// <summary>
    /// The measurement unit types of the head, for reading and writing them as XML.
    /// </summary>
    public static class Factories
    {
        public static IEnumerable<Type> GetAllMUInfoTypes()
        {
            return new[] { typeof(MUInfoIMU), typeof(MUInfoRMU), typeof(MUInfoPMU), typeof(MUInfoSMU) };
        }

        public static IEnumerable<Type> GetAllMUTypes()
        {
            return new[] { typeof(IMU), typeof(RMU), typeof(PMU), typeof(SMU) };
        }
    }
}
