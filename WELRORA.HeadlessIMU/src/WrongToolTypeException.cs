/*
 * Declares two exception types derived from ApplicationException. Only the velocity one takes a
 * message, which goes straight to the base.
 */
using System;
using System.Runtime.InteropServices;

namespace WELRORA.HeadlessIMU
{
    [ComVisible(false)]
    public class WrongToolTypeException : ApplicationException
    {
        public WrongToolTypeException() : 
            base() {}
    }

    public class VelocityTooHighException : ApplicationException
    {
        public VelocityTooHighException(string s) : 
            base(s) {}
    }
}
