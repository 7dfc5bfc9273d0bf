namespace WELRORA.Lib
{
    /// <summary>
    /// Where the information of a measurement unit can be stored (the head that carries it);
    /// handed to the windows that edit that information.
    /// </summary>
    public interface IMuInfoSaver
    {
        /// <summary>
        /// Stores the info in the unit's memory; the unit is then read back as when it is exchanged.
        /// </summary>
        void SaveMuInfo(BaseMUInfo muInfo);
    }
}
