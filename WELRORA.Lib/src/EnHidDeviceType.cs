namespace WELRORA.Interfaces
{
    /// <summary>
    /// The input device chosen in the settings (setting hid).
    /// </summary>
    public enum EnHidDeviceType
    {
        JoystickOnWelroraControllerBoard = 0,
    }
}
