namespace WELRORA.Lib
{
    /// <summary>
    /// Unit of an axis position as reported through the COM interface.
    /// </summary>
    public enum unit
    {
        meter,
        radiants,
        notSupported,
    }
}
