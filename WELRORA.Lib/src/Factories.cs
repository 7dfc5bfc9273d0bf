using System;

namespace WELRORA.Lib
{
    /// <summary>
    /// The kinds of method, measurement and sample this assembly defines, for reading files.
    /// </summary>
    public static class Factories
    {
        public static Type[] GetAllSampleTypes()
        {
            return Type.EmptyTypes;
        }

        public static Type[] GetAllMeasurementTypes()
        {
            return new Type[] { typeof(MeasurementForce) };
        }

        public static Type[] GetAllMethodTypes()
        {
            return new Type[] { typeof(MethodShear), typeof(MethodPull) };
        }
    }
}
