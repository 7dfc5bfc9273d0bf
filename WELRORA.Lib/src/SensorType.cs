namespace WELRORA.Lib
{
    /// <summary>
    /// The kind of force sensor.
    /// </summary>
    public enum SensorType
    {
        None = 0,
        Shear,
        Pull,
        Impact,
    }
}
