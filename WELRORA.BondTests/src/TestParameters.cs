using WELRORA.Lib;

namespace WELRORA.BondTests
{
    /// <summary>
    /// One test to run from the main window: the measurement unit and the method chosen for it.
    /// </summary>
    public class TestParameters
    {
        public IMeasurementUnit Mu { get; set; }

        public BaseMethod Method { get; set; }
    }
}
