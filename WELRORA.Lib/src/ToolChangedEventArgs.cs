using System;

namespace WELRORA.Lib
{
    /// <summary>
    /// Another tool was mounted on a unit, or its properties were rewritten.
    /// </summary>
    public class ToolChangedEventArgs : EventArgs
    {
        public ToolChangedEventArgs(ITool tool)
        {
            Tool = tool;
        }

        public ITool Tool { get; private set; }
    }
}
