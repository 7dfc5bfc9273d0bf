/*
 * Flags enum whose None is a bit of its own (1), so zero means no flag set.
 */
using System;

namespace WELRORA.ResultCodes
{
    [Flags]
    public enum ENFailCodes
    {
        None = 1,     // Failcode 0
        Failed = 2,   // Failcode 1
        Disabled = 4, // Failcode 2 
        Reject = 8,   // Failcode 3
        Remark = 16   // Failcode 4
    }
}
