// Part of the stand-in for the impact measurement unit's USB controller (see ImuSimulator.cs).
using System;
using System.Threading;

namespace WELRORA.Stubs
{
    /// <summary>
    /// Runs the stand-in for the impact measurement unit's USB controller on the pipe "simimu"
    /// until Ctrl+C.
    /// </summary>
    public static class Program
    {
        public static void Main()
        {
            using (ManualResetEvent stop = new ManualResetEvent(false))
            using (ImuSimulator simulator = new ImuSimulator())
            {
                Console.CancelKeyPress += (sender, e) =>
                {
                    e.Cancel = true;
                    stop.Set();
                };
                simulator.Start();
                Console.WriteLine("Impact measurement unit stand-in serving pipe '{0}'; Ctrl+C stops it.", ImuSimulator.PipeName);
                stop.WaitOne();
            }
        }
    }
}
