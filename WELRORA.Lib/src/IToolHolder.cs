namespace WELRORA.Lib
{
    /// <summary>
    /// A unit that carries tools with their properties in EEPROM, one per index.
    /// </summary>
    public interface IToolHolder : IImageStorageProviderMultipleDevices
    {
        void StoreVerifyToolProperties(int index, ITool tool);

        ITool RetrieveToolProperties(int index);

        /// <summary>
        /// Properties to show when a tool has none programmed.
        /// </summary>
        ITool RetrieveDefaultToolProperties();
    }
}
