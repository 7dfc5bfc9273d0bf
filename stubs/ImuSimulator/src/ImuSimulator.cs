// Stand-in for the impact measurement unit's USB controller, whose driver is not part of this build.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Threading;

namespace WELRORA.Stubs
{
    /// <summary>
    /// STAND-IN for the impact measurement unit's USB controller, whose driver is not part of this build. It
    /// serves the named pipe that ImuDirectControl falls back to when no USB device is found
    /// ("simimu", packets of at most 64 bytes, each sent as a length byte followed by the bytes;
    /// see NamedPipeClientCommunicator) and answers the unit's commands (WELRORA.ImuConstants)
    /// from a simulated pendulum, spring, brake, sample and two tool EEPROMs, programmed as the
    /// tools are delivered. The pendulum's and the spring's motors run under PID controllers with
    /// the gains sent. The operator at its console can swing the pendulum by hand (SwingPendulum).
    /// <para>
    /// Its geometry: 4096 pulses per turn (IMUInfo.calibrationfactorAngle 2π/4096), the mechanical
    /// stop 135° (2.356 rad, IMUInfo.refAngle) above the rest angle, where the sample is; the tip
    /// 0.148 m from the pivot; spring 1 N per count; impact force 0.0012436 N per count.
    /// </para>
    /// </summary>
    public class ImuSimulator : IDisposable
    {
        public const string PipeName = "simimu";
        public const int PacketSize = 64;

        private readonly SimulatedImu device = new SimulatedImu();
        private readonly List<NamedPipeServerStream> pipes = new List<NamedPipeServerStream>();
        private Thread listener;
        private volatile bool stopping;

        /// <summary>
        /// Starts serving the pipe; every client that connects is served on its own thread.
        /// </summary>
        public void Start()
        {
            // The first instance exists when Start returns, so a client can connect at once.
            NamedPipeServerStream pipe = NewPipe();
            listener = new Thread(() => Listen(pipe)) { IsBackground = true, Name = "ImuSimulator " + PipeName };
            listener.Start();
        }

        private NamedPipeServerStream NewPipe()
        {
            NamedPipeServerStream pipe = new NamedPipeServerStream(PipeName, PipeDirection.InOut,
                NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.None);
            lock (pipes)
                pipes.Add(pipe);
            return pipe;
        }

        private void Listen(NamedPipeServerStream pipe)
        {
            while (!stopping)
            {
                try
                {
                    pipe.WaitForConnection();
                }
                catch (Exception e) when (stopping || e is IOException || e is ObjectDisposedException)
                {
                    if (stopping)
                        return;
                    Trace.WriteLine("ImuSimulator: " + e.Message);
                    Forget(pipe);
                    pipe = NewPipe();
                    continue;
                }

                if (stopping)
                    return;
                // a new instance waits for the next client before this one is served
                NamedPipeServerStream connected = pipe;
                pipe = NewPipe();
                new Thread(() => Serve(connected)) { IsBackground = true, Name = "ImuSimulator client" }.Start();
            }
        }

        /// <summary>
        /// Executes the client's commands until it disconnects.
        /// </summary>
        private void Serve(NamedPipeServerStream pipe)
        {
            try
            {
                byte[] length = new byte[1];
                while (ReadExactly(pipe, length))
                {
                    byte[] command = new byte[length[0]];
                    if (command.Length == 0 || !ReadExactly(pipe, command))
                        break;

                    byte[] reply = device.Execute(command);
                    if (reply != null)
                    {
                        int n = Math.Min(reply.Length, PacketSize);
                        byte[] frame = new byte[1 + n];
                        frame[0] = (byte)n;
                        Array.Copy(reply, 0, frame, 1, n);
                        pipe.Write(frame, 0, frame.Length);
                        pipe.Flush();
                    }
                }
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException)
            {
                if (!stopping)
                    Trace.WriteLine("ImuSimulator: " + e.Message);
            }
            finally
            {
                Forget(pipe);
            }
        }

        private static bool ReadExactly(Stream stream, byte[] buffer)
        {
            int read = 0;
            while (read < buffer.Length)
            {
                int n = stream.Read(buffer, read, buffer.Length - read);
                if (n == 0)
                    return false;
                read += n;
            }
            return true;
        }

        private void Forget(NamedPipeServerStream pipe)
        {
            lock (pipes)
                pipes.Remove(pipe);
            pipe.Dispose();
        }

        /// <summary>
        /// The operator swings the pendulum by hand: lifts it to 30° and lets it go. False while
        /// the clutch or the brake holds it.
        /// </summary>
        public bool SwingPendulum()
        {
            return device.SwingByHand();
        }

        /// <summary>
        /// Stops serving and disconnects every client.
        /// </summary>
        public void Dispose()
        {
            stopping = true;
            NamedPipeServerStream[] open;
            lock (pipes)
                open = pipes.ToArray();
            foreach (NamedPipeServerStream pipe in open)
                pipe.Dispose();
            if (listener != null)
                listener.Join(1000);
        }
    }
}
