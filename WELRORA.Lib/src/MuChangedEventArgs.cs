using System;

namespace WELRORA.Lib
{
    /// <summary>
    /// A measurement unit was mounted on the head (mu set) or removed (mu null).
    /// </summary>
    public class MuChangedEventArgs : EventArgs
    {
        public MuChangedEventArgs(IMeasurementUnit mu)
        {
            this.mu = mu;
        }

        public IMeasurementUnit mu { get; private set; }
    }
}
