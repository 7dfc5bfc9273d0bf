namespace WELRORA.CondorDevices
{
    /// <summary>
    /// The gateway remembers, until the power goes off, that the axes have been homed.
    /// </summary>
    public interface IGateway
    {
        void MarkMachineInitialized();

        bool HasMachineBeenInitializedSincePowerOn();
    }
}
