using System;

namespace WELRORA.Lib
{
    /// <summary>
    /// A file holds data of another kind than the reader expects.
    /// </summary>
    [Serializable]
    public class WrongFormatException : ExceptionForUI
    {
        public WrongFormatException(string message)
            : base(message)
        {
        }
    }
}
