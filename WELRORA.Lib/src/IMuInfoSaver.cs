namespace WELRORA.Lib
{
    /// <summary>
    /// Where the information of a measurement unit can be stored (the head that carries it);
    /// handed to the windows that edit that information.
    /// </summary>
    public interface IMuInfoSaver
    {
    }
}
