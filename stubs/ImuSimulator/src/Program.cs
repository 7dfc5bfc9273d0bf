// Part of the stand-in for the impact measurement unit's USB controller (see ImuSimulator.cs).
using System;
using System.Threading;

namespace WELRORA.Stubs
{
    /// <summary>
    /// Runs the stand-in for the impact measurement unit's USB controller on the pipe "simimu"
    /// until Ctrl+C; the key S swings its pendulum by hand.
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
                Console.WriteLine("Impact measurement unit stand-in serving pipe '{0}'; Ctrl+C stops it, S swings the pendulum by hand.", ImuSimulator.PipeName);
                while (!stop.WaitOne(100))
                {
                    if (!Console.IsInputRedirected && Console.KeyAvailable && Console.ReadKey(true).Key == ConsoleKey.S)
                        Console.WriteLine(simulator.SwingPendulum() ? "Lifted to 30° and let go." : "The clutch or the brake holds the pendulum: release it first.");
                }
            }
        }
    }
}
