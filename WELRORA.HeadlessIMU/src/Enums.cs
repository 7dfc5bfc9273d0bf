/*
 * Declares value sets for pendulum kinds, tool feature bits and calibration polynomial orders; the
 * first two are stored as ushort, and tool bits combine, e.g. HasSensor | HasLight gives 0x03.
 */
using System;

namespace WELRORA.HeadlessIMU
{
    public enum EnPendulumType : ushort
    {
        None = 0,
        ImpactPendulumNonInstrumented = 1,
        ImpactPendulumInstrumented = 2,
        FatiguePendulumNonInstrumented = 3,
        FatiguePendulumInstrumented = 4,
        PushToolPendulum = 5,
    }

    [Flags]
    public enum EnToolFlags : ushort
    {
        None = 0x00,
        HasSensor = 0x01,
        HasLight = 0x02,
    }

    public enum CalibrationPolynomType
    {
        firstOrder_y_eq_fac1_times_x,
        firstOrder_y_eq_fac1_times_x_plus_factor0,
        secondOrder,
        thirdOrder,
    }
}
