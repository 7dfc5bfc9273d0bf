using System.Collections.Generic;

namespace WELRORA.Lib
{
    /// <summary>
    /// A measurement unit with the methods it can run; Methods is null when the unit is not Ok.
    /// </summary>
    public class MUAndMethods
    {
        public IMeasurementUnit BaseMu { get; set; }
        public List<BaseMethod> Methods { get; set; }
    }
}
