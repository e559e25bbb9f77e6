/*
 * Serves one client on a byte-mode named pipe created under a fresh name, on the calling thread or
 * on a background thread. The loop waits for the client to connect, then reads one document at a
 * time, writes the answer that OnAnswerMessage builds and only then passes the message to
 * OnMessageReceived. Calls go CreatePipe, WaitForClientMessages, ClosePipe. If the peer closes the
 * pipe or a read fails, OnPipeBroken is called, but not after ClosePipe.
 */
using System;
using System.IO.Pipes;
using System.Threading;
using com.sap.nw.nwbc.util.trace;

namespace com.sap.nw.nwbc.wellavex_com.implementation.NamedPipes
{
    /// <summary>
    /// Server end of a pipe: reads one message at a time, writes the answer that
    /// OnAnswerMessage gives, then hands the message to OnMessageReceived.
    /// </summary>
    abstract class PipeServer
    {
        private const int ERROR_BROKEN_PIPE = 109;

        private NamedPipeServerStream _pipe;
        private readonly CancellationTokenSource _closing = new CancellationTokenSource();

        public string Name { get; private set; }

        /// <summary>
        /// Creates the pipe under a unique name that starts with <paramref name="strPrefix"/>.
        /// </summary>
        public virtual void CreatePipe(string strPrefix)
        {
            // The "N" format gives 32 hex digits without dashes, so prefix P yields P_ followed by
            // those digits.
            Name = strPrefix + "_" + Guid.NewGuid().ToString("N");
            // Only one server instance is allowed. Asynchronous mode lets WaitForConnectionAsync
            // be cancelled by ClosePipe.
            _pipe = new NamedPipeServerStream(Name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        }

        public virtual void WaitForClientMessages(bool bInNewThread)
        {
            if (bInNewThread)
            {
                new Thread(ReadMessages) { IsBackground = true, Name = "PipeServer " + Name }.Start();
            }
            else
            {
                ReadMessages();
            }
        }

        public bool IsPipeOpen()
        {
            return _pipe != null && !_closing.IsCancellationRequested;
        }

        public void ClosePipe()
        {
            if (_pipe == null || _closing.IsCancellationRequested)
            {
                return;
            }
            // Cancel runs before Dispose, so the exception the dispose raises in the reading loop
            // is seen as closing: it is not logged and OnPipeBroken is skipped.
            _closing.Cancel();
            _pipe.Dispose();
        }

        private void ReadMessages()
        {
            try
            {
                // If cancelled while waiting, Wait throws an AggregateException, which the catch
                // below handles.
                _pipe.WaitForConnectionAsync(_closing.Token).Wait();
                while (true)
                {
                    PipeMessage msg = CreateNewMessage();
                    if (!PipeMessage.ReadDocument(_pipe, msg))
                    {
                        break;
                    }
                    msg.TraceVerbose("Received");
                    // The answer is written and flushed before OnMessageReceived runs, so the peer
                    // is not kept waiting on that handler, and WasAnswered is already true inside
                    // it.
                    PipeAnswer answer = OnAnswerMessage(msg);
                    answer.TraceVerbose("Answer");
                    answer.WriteTo(_pipe);
                    _pipe.Flush();
                    msg.WasAnswered = true;
                    OnMessageReceived(msg);
                }
            }
            catch (Exception e)
            {
                if (!_closing.IsCancellationRequested)
                {
                    Log.LogException(e, "Pipe " + Name);
                }
            }

            // Reached when ReadDocument reports that the peer closed the pipe or after a logged
            // exception; both report error 109.
            if (!_closing.IsCancellationRequested)
            {
                OnPipeBroken(ERROR_BROKEN_PIPE);
            }
        }

        protected abstract PipeMessage CreateNewMessage();

        protected abstract PipeAnswer OnAnswerMessage(PipeMessage msg);

        protected virtual void OnMessageReceived(PipeMessage msg)
        {
        }

        /// <summary>
        /// Called once when the peer went away, never after ClosePipe.
        /// </summary>
        protected virtual void OnPipeBroken(int win32ErrorCode)
        {
            Log.Debug("Pipe ", Name, " broken, error ", win32ErrorCode);
        }
    }
}
