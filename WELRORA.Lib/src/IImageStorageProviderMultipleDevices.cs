namespace WELRORA.Lib
{
    /// <summary>
    /// Stores raw EEPROM images on one of several devices, chosen by index.
    /// </summary>
    public interface IImageStorageProviderMultipleDevices
    {
        /// <summary>
        /// Writes the image and reads it back to verify it.
        /// </summary>
        void StoreVerifyImage(int index, byte[] image);

        /// <summary>
        /// The image, or null when it cannot be read.
        /// </summary>
        byte[] RetrieveImage(int index);
    }
}
