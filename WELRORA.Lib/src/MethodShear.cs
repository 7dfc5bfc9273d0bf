using System;

namespace WELRORA.Lib
{
    /// <summary>
    /// A shear test: the tool pushes the bond sideways along Y.
    /// </summary>
    [Serializable]
    public class MethodShear : BaseMethod
    {
        public MethodShear()
        {
        }

        public MethodShear(string name)
            : base(name)
        {
        }

        public static MethodShear GetFastTestSampleNonDestructive(string name)
        {
            return new MethodShear(name);
        }

        public static MethodShear GetFastTestSampleDestructive(string name)
        {
            return new MethodShear(name);
        }
    }
}
