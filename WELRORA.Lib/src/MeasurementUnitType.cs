namespace WELRORA.Lib
{
    /// <summary>
    /// The kind of a measurement unit, which methods ask for in their requirements.
    /// </summary>
    public enum MeasurementUnitType
    {
        None = 0,
        Impact,
        ImpactFatigue,
        IMU_Velocity,
        Shear,
        Pull,
        Rotational,
    }
}
