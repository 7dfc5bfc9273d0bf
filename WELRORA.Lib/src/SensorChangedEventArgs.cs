using System;

namespace WELRORA.Lib
{
    /// <summary>
    /// Another sensor became the active one.
    /// </summary>
    public class SensorChangedEventArgs : EventArgs
    {
        public SensorChangedEventArgs(SensorInfo sensorInfo)
        {
            SensorInfo = sensorInfo;
        }

        public SensorInfo SensorInfo { get; private set; }
    }
}
