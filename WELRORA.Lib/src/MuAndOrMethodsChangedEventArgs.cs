using System;

namespace WELRORA.Lib
{
    /// <summary>
    /// The measurement units at hand or their methods changed.
    /// </summary>
    public class MuAndOrMethodsChangedEventArgs : EventArgs
    {
        public MuAndOrMethodsChangedEventArgs(MuAndMethodsCollection musAndMethodsCollection)
        {
            MusAndMethodsCollection = musAndMethodsCollection;
        }

        public MuAndMethodsCollection MusAndMethodsCollection { get; private set; }
    }
}
