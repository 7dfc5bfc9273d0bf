using System;

namespace WELRORA.Lib
{
    /// <summary>
    /// A pull test: the tool pulls the bond up along Z.
    /// </summary>
    [Serializable]
    public class MethodPull : BaseMethod
    {
        public MethodPull()
        {
        }

        public MethodPull(string name)
            : base(name)
        {
        }

        public static MethodPull GetExampleMethod(string name)
        {
            return new MethodPull(name);
        }

        public static MethodPull GetExampleMethodDestructive(string name)
        {
            return new MethodPull(name);
        }
    }
}
