namespace WELRORA.CondorDevices
{
    /// <summary>
    /// The node addresses the boards of a tester have on the Condor bus.
    /// </summary>
    public enum EnDefaultNodeAddresses : byte
    {
        Gateway = 0x00,
        Joystick = 0x20,
        DualStageXY = 0x30,
        DualStageZP = 0x31,
        DualStageT = 0x32,
        Adc = 0x50,
        Head = 0x60,
    }
}
