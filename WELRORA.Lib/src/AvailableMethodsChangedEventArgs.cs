using System;

namespace WELRORA.Lib
{
    /// <summary>
    /// The methods of the methods folder changed; read them from <see cref="ListOfMethods.KnownMethods"/>.
    /// </summary>
    public class AvailableMethodsChangedEventArgs : EventArgs
    {
    }
}
