using System;

namespace WELRORA.Lib
{
    /// <summary>
    /// The sensor a method prefers; an unset type takes any.
    /// </summary>
    [Serializable]
    public class SensorRequirements
    {
        public SensorType? SensorType { get; set; }

        public override string ToString()
        {
            return SensorType.HasValue ? SensorType.Value.ToString() : "any sensor";
        }
    }
}
