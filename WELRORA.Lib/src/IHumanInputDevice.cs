namespace WELRORA.Interfaces
{
    /// <summary>
    /// A device with two joysticks that moves the axes by hand.
    /// </summary>
    public interface IHumanInputDevice
    {
        /// <summary>
        /// Shown when the user chooses the device.
        /// </summary>
        string Description { get; }

        /// <summary>
        /// The deflections of both joysticks, each from -1 to 1.
        /// </summary>
        void GetValues(out double j0right, out double j0up, out double j1right, out double j1up);
    }
}
