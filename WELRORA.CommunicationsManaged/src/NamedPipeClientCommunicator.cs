using System;
using System.IO;
using System.IO.Pipes;

namespace WELRORA.CommunicationsManaged
{
    /// <summary>
    /// Channel to a device (or its stand-in) served on a named pipe. Each packet travels as one
    /// length byte followed by that many bytes, in both directions: the command, and the reply
    /// for the commands that have one.
    /// </summary>
    public class NamedPipeClientCommunicator : ICommunicator, IDisposable
    {
        private const int connectTimeoutMilliseconds = 2000;

        private readonly NamedPipeClientStream pipe;
        private readonly int packetSize;

        /// <summary>
        /// Connects to the pipe <paramref name="pipeName"/> on <paramref name="server"/> ("." is
        /// this computer); packets hold at most <paramref name="packetSize"/> bytes.
        /// </summary>
        /// <exception cref="CannotFindRequestedDeviceException">nothing serves the pipe</exception>
        public NamedPipeClientCommunicator(string server, string pipeName, int packetSize)
        {
            this.packetSize = packetSize;
            pipe = new NamedPipeClientStream(server, pipeName, PipeDirection.InOut);
            try
            {
                pipe.Connect(connectTimeoutMilliseconds);
            }
            catch (TimeoutException)
            {
                pipe.Dispose();
                throw new CannotFindRequestedDeviceException(string.Format(
                    "Nothing serves the pipe '{0}' on '{1}'", pipeName, server));
            }
        }

        public byte[] WriteFile(byte[] cmd, bool getAnswer)
        {
            if (cmd.Length > packetSize)
                throw new ArgumentException(string.Format("A packet holds at most {0} bytes, not {1}", packetSize, cmd.Length), "cmd");

            try
            {
                byte[] frame = new byte[1 + cmd.Length];
                frame[0] = (byte)cmd.Length;
                Array.Copy(cmd, 0, frame, 1, cmd.Length);
                pipe.Write(frame, 0, frame.Length);
                pipe.Flush();

                if (!getAnswer)
                    return null;

                byte[] length = new byte[1];
                ReadExactly(length);
                byte[] answer = new byte[length[0]];
                ReadExactly(answer);
                return answer;
            }
            catch (IOException e)
            {
                throw new UsbCommunicationException("Connection to the device lost: " + e.Message);
            }
        }

        private void ReadExactly(byte[] buffer)
        {
            int read = 0;
            while (read < buffer.Length)
            {
                int n = pipe.Read(buffer, read, buffer.Length - read);
                if (n == 0)
                    throw new IOException("the pipe was closed");
                read += n;
            }
        }

        public void Dispose()
        {
            pipe.Dispose();
        }
    }
}
