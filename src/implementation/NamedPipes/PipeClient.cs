/*
 * Connects as client to a named pipe and uses it for request and answer exchanges: OpenPipe
 * connects, SendMsg writes one document and blocks until a whole answer document has been read
 * back, and ClosePipe drops the connection. A lock pairs each message with its own answer when
 * several threads send.
 */
using System.IO;
using System.IO.Pipes;

namespace com.sap.nw.nwbc.wellavex_com.implementation.NamedPipes
{
    /// <summary>
    /// Client end of a pipe: writes a message and reads its whole answer, one at a time.
    /// </summary>
    class PipeClient
    {
        private const string PipePrefix = @"\\.\pipe\";
        private const int ConnectTimeout = 30000;

        private readonly object _lock = new object();
        private NamedPipeClientStream _pipe;

        public void OpenPipe(string name)
        {
            // A full path such as \\.\pipe\abc is cut to abc, because the client stream takes the
            // bare name together with the server ".".
            if (name.StartsWith(PipePrefix))
            {
                name = name.Substring(PipePrefix.Length);
            }
            var pipe = new NamedPipeClientStream(".", name, PipeDirection.InOut);
            // Waits up to 30 seconds for the server end; _pipe is set only after a successful
            // connect.
            pipe.Connect(ConnectTimeout);
            _pipe = pipe;
        }

        /// <summary>
        /// Writes the message and reads the answer into <paramref name="answer"/>, unparsed.
        /// </summary>
        public void SendMsg(PipeMessage msg, ref PipeAnswer answer)
        {
            lock (_lock)
            {
                if (_pipe == null)
                {
                    throw new IOException("The pipe is not open");
                }
                msg.TraceVerbose("Sending");
                msg.WriteTo(_pipe);
                _pipe.Flush();
                if (!PipeMessage.ReadDocument(_pipe, answer))
                {
                    throw new IOException("The pipe was closed before the answer arrived");
                }
                answer.TraceVerbose("Answer");
            }
        }

        public bool IsPipeOpen()
        {
            var pipe = _pipe;
            return pipe != null && pipe.IsConnected;
        }

        public void ClosePipe()
        {
            var pipe = _pipe;
            // _pipe is cleared before disposing, so IsPipeOpen reports false at once and a later
            // SendMsg throws IOException instead of using a disposed stream.
            _pipe = null;
            pipe?.Dispose();
        }
    }
}
