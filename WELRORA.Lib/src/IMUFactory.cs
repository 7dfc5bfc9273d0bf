namespace WELRORA.Lib
{
    /// <summary>
    /// Makes the measurement unit that matches the information read from a head.
    /// </summary>
    public interface IMUFactory
    {
        IMeasurementUnit GetMeasurementUnit(BaseMUInfo muInfo);
    }
}
