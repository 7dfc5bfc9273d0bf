using System;

namespace WELRORA.UtilsManaged
{
    public class ApplicationExceptionEventArgs : EventArgs
    {
        public Exception ex { get; private set; }

        public ApplicationExceptionEventArgs(Exception ex)
        {
            this.ex = ex;
        }
    }
}
