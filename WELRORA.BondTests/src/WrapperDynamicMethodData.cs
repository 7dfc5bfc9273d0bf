namespace WELRORA.BondTests
{
    /// <summary>
    /// Where the data that methods keep between runs lives.
    /// </summary>
    public static class WrapperDynamicMethodData
    {
        /// <summary>
        /// The configuration folder, set at startup from the setting dirConfigurationData.
        /// </summary>
        public static string ConfigDir { get; set; }
    }
}
