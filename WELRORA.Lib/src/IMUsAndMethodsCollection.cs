using System.Collections.Generic;

namespace WELRORA.Lib
{
    /// <summary>
    /// The measurement units at hand, each with the methods it can run.
    /// </summary>
    public interface IMUsAndMethodsCollection
    {
        ICollection<MUAndMethods> GetMUsAndMethods();

        /// <summary>
        /// True when there is no unit.
        /// </summary>
        bool IsNullOrEmpty();

        /// <summary>
        /// The first unit, or null.
        /// </summary>
        IBaseMeasurementUnit GetFirstMu();
    }
}
