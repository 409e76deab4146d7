/*
 * Base for operations made of several XCP commands. Execute binds a transport and reader,
 * registers as the reader's listener and calls the subclass's BeginExecute, which sends commands
 * through Send. Replies, errors and events come back through the IReaderListener methods; a
 * complete reply goes to the subclass's CommandFinished, which sends the next command or calls
 * SignalFinished. Each send starts a response timer; when it expires, the transport is cleared
 * and, unless the command synchronizes by itself, a Synch is sent first so that
 * ContinueAfterTimeOut resends the step once it answers. Busy errors wait a configured delay and
 * resend, and exhausted retries raise CommunicationFailed.
 */
using System;
using System.Diagnostics;
using System.ComponentModel;
using Obtanix.Sid;
using Obtanix.Utility;
using Obtanix.Xcp.Command;

namespace Obtanix.Xcp.Operation
{
    abstract class XcpOperation : IDisposable, IReaderListener
    {
        /// <summary>
        /// Timeouts tolerated in a row: with 2, the first two timeouts are retried and the third
        /// fails the operation. Any reply or accepted error restores the count.
        /// </summary>
        const int RetryLimit = 2;

        public event Action CommunicationFailed;

        readonly Timer _responseTimer;
        readonly Timer _busyErrorTimer;
        Action<XcpOperation> _finished;
        Action<XcpOperation> _executionFinished;
        private ISynchronizeInvoke _synchObject;
        private Command.Command _executingCommand;
        /// <summary>
        /// True while a Synch sent after a timeout is outstanding; its answer resumes the operation
        /// through ContinueAfterTimeOut instead of CommandFinished.
        /// </summary>
        private bool _resynching;
        private int _remainingRetriesCount = RetryLimit;

        ITransportChannel _transportChannel;
        Reader _reader;

        protected XcpOperation(Action<XcpOperation> finished)
        {
            _finished = finished;
            _responseTimer = new Timer(
                ResponseTimerElapsed,
                ex => StopTimersSignalCommFailed(string.Format("Failure while processing response time out: {0}", ex)));
            _busyErrorTimer = new Timer(
                BusyErrorTimerElapsed,
                ex => StopTimersSignalCommFailed(string.Format("Failure when resuming after busy error delay: {0}", ex)));
        }

        /// <summary>
        /// After Dispose the timers report disposed, and every Accept* method checks this so late
        /// packets are ignored.
        /// </summary>
        public void Dispose()
        {
            _finished = null;
            CommunicationFailed = null;

            _responseTimer.Dispose();
            _busyErrorTimer.Dispose();

            StopListening();
        }

        /// <summary>
        /// The response timer's disposal doubles as the disposed flag for the whole operation.
        /// </summary>
        private bool IsDisposed
        {
            get { return _responseTimer.IsDisposed; }
        }

        /// <summary>
        /// Gets a value indicating whether the operation completed successfully.
        /// </summary>
        public bool DidSucceed { get; private set; }

        public int TimeOutCount { get; private set; }

        /// <summary>
        /// A reply packet stops the timers and restores the retry budget before it is parsed.
        /// </summary>
        public void AcceptResponsePacket(ITransportChannel transportChannel, DataStream responseData)
        {
            if (IsDisposed)
                return;

            StopTimers();
            _remainingRetriesCount = RetryLimit;
            ReadReply(transportChannel, responseData);
        }

        public void AcceptErrorPacket(ErrorCode errorCode, DataStream errorInformation)
        {
            if (IsDisposed)
                return;

            if (errorCode == ErrorCode.None) // Who knows on this one.  Some devices, notably ES890 w/ CM3915, don't give valid negative responses so watch for timeout.
                if (!_executingCommand.CanHandleError(errorCode, errorInformation))
                    return;

            // Reached with a real error code, or with no code when the command accepts the packet.
            // An accepted error is treated like a reply; busy or program-active codes schedule a
            // resend after MinBusyDelay; any other code ends the operation as failed.
            StopTimers();
            if (_executingCommand.CanHandleError(errorCode, errorInformation))
            {
                _remainingRetriesCount = RetryLimit;
                if (_resynching)
                {
                    _resynching = false;
                    ContinueAfterTimeOut();
                }
                else
                    CommandFinished(_executingCommand);
            }
            else if (errorCode == ErrorCode.ErrCmdBusy || errorCode == ErrorCode.ErrPgmActive)
                RecoverFromBusyError();
            else
                if (errorCode != ErrorCode.None)
                {
                    Trace.WriteLine(string.Format("Communication error {0} in {1}", errorCode.ToString(), _executingCommand.GetType().Name), "XCP");
                    SignalFinished(false);
                }
                else
                {
                    Trace.WriteLine("Error response recieved from device without a valid error code.");
                    SignalCommunicationFailed();
                }
        }

        public void AcceptEventPacket(EventCode eventCode, DataStream eventData)
        {
            if (IsDisposed)
                return;

            // A pending event restarts the response timer with its full interval, giving a slow
            // command another window without using a retry. A session-terminated event raises
            // CommunicationFailed without finishing the operation.
            if (eventCode == EventCode.CmdPending)
            {
                // this extends the timer timeout
                _responseTimer.Stop();
                _responseTimer.Start();
            }
            else if (eventCode == EventCode.SessionTerminated)
                SignalCommunicationFailed();
        }

        public void AcceptServiceRequestPacket(byte serviceReqCode, DataStream serviceReqData) { }

        public void DiagnosticEventOccurred(string message)
        {
            Trace.WriteLine(message, "XCP");
        }

        /// <summary>
        /// Abort drops only the caller's callback. The execution callback and the response timer
        /// are left alone, so the transport is still told when the operation ends. An operation
        /// that waits out a busy error has nothing in flight, so it ends at once.
        /// </summary>
        public virtual void Abort()
        {
            _finished = null;
            if (_busyErrorTimer.Enabled)
            {
                _busyErrorTimer.Stop();
                SignalFinished(false);
            }
        }

        /// <summary>
        /// Binds this operation to a transport and reader for one run; CanExecute lets a subclass
        /// refuse a second run. SynchronizingObject is set here so both timers raise their
        /// callbacks through that object. finishedAndNotified runs after the caller's callback in
        /// SignalFinished.
        /// </summary>
        public void Execute(ITransportChannel transportChannel, Reader reader,
                            XcpApplicationProtocolConfiguration xcpApplicationProtocolConfiguration, int requestByteCountLimit,
                            Action<XcpOperation> finishedAndNotified, ISynchronizeInvoke synchronizingObject)
        {
            if (!CanExecute)
                throw new InvalidOperationException();

            _transportChannel = transportChannel;
            _reader = reader;
            _reader.Listener = this;
            _executionFinished = finishedAndNotified;
            ApplicationProtocolConfiguration = xcpApplicationProtocolConfiguration;
            RequestByteCountLimit = requestByteCountLimit;
            SynchronizingObject = synchronizingObject;

            BeginExecute();
        }

        bool ExecuteFinished { get { return _executionFinished == null; } }

        protected abstract bool CanExecute { get; }

        protected XcpApplicationProtocolConfiguration ApplicationProtocolConfiguration { get; private set; }

        protected int RequestByteCountLimit { get; private set; }

        protected ISynchronizeInvoke SynchronizingObject
        {
            get { return _synchObject; }

            private set
            {
                _synchObject = value;
                _responseTimer.SynchronizingObject = _synchObject;
                _busyErrorTimer.SynchronizingObject = _synchObject;
            }
        }

        /// <summary>
        /// With no retries left, the first timeout of this command fails the operation.
        /// </summary>
        protected void SendNoRetry(Command.Command command)
        {
            _remainingRetriesCount = 0;
            Send(command, true);
        }

        protected void Send(Command.Command command)
        {
            Send(command, true);
        }

        /// <summary>
        /// The command is recorded before it is encoded, so replies, busy resends and timeouts all
        /// refer to it. Any exception from encoding or sending stops the timers and raises
        /// CommunicationFailed instead of finishing the operation.
        /// </summary>
        protected void Send(Command.Command command, bool requiresTimeout)
        {
            _executingCommand = command;
            try
            {
                MemoryDataStream dataStream = new MemoryDataStream(_reader.IsLittleEndian, false);
                _executingCommand.WriteRequestTo(dataStream);

                if (requiresTimeout)
                {
                    // The timer starts before the packet goes out, so it is already running when a
                    // reply can arrive.
                    _responseTimer.Interval = _executingCommand.MaxResponseTime.TotalMilliseconds;
                    _responseTimer.Start();
                }

                _transportChannel.Send(dataStream.EncodedData);
            }
            catch(Exception error)
            {
                StopTimersSignalCommFailed(error.ToString());
            }
        }

        private void ReadReply(ITransportChannel transportChannel, DataStream responseData)
        {
            try
            {
                _executingCommand.ReadReplyArguments(transportChannel, responseData);
                // A reply split over several packets restarts the timer for the next one, and it
                // is dispatched only once the command reports FinishedReading.
                if (!_executingCommand.FinishedReading)
                    _responseTimer.Start();
                else
                {
                    if (_resynching)
                    {
                        _resynching = false;
                        ContinueAfterTimeOut();
                    }
                    else
                        CommandFinished(_executingCommand);
                }
            }
            catch (Exception e)
            {
                ReadReplyFailed(e);
            }
        }

        protected virtual void ReadReplyFailed(Exception e)
        {
            Trace.WriteLine(string.Format("Error reading response to command {0}: {1}", _executingCommand.GetType().Name, e.Message), "Xcp");

            SignalFinished(false);
        }

        protected abstract void BeginExecute();

        protected abstract void CommandFinished(Command.Command command);

        protected abstract void ContinueAfterTimeOut();

        /// <summary>
        /// Stops listening first so no more packets reach this operation, then runs the subclass's
        /// callback before the execution callback. Each runs at most once because its field is
        /// cleared before it is called.
        /// </summary>
        protected virtual void SignalFinished(bool succeeded)
        {
            StopListening();

            DidSucceed = succeeded;
            if (_finished != null)
            {
                Action<XcpOperation> finished = _finished;
                _finished = null;
                finished(this);
            }
            if (_executionFinished != null)
            {
                Action<XcpOperation> executionFinished = _executionFinished;
                _executionFinished = null;
                executionFinished(this);
            }
        }

        protected void SignalCommunicationFailed()
        {
            // Queued through BeginInvoke on the synchronizing object rather than run inline, so
            // handlers run on that object's thread.
            if (CommunicationFailed != null)
                SynchronizingObject.BeginInvoke(CommunicationFailed, null);
        }

        private void StopTimers()
        {
            _responseTimer.Stop();
            _busyErrorTimer.Stop();
        }

        /// <summary>
        /// Only the busy timer starts here; when it elapses, the same command is resent with a
        /// fresh response timer.
        /// </summary>
        private void RecoverFromBusyError()
        {
            _busyErrorTimer.Interval = ApplicationProtocolConfiguration.MinBusyDelay.TotalMilliseconds;
            _busyErrorTimer.Start();
        }

        /// <summary>
        /// Counts every timeout. Once the retries are used up, it raises CommunicationFailed and
        /// disposes the operation without calling SignalFinished, so neither finish callback runs.
        /// Otherwise stale data is cleared from the transport and the step is resumed, directly or
        /// after a Synch.
        /// </summary>
        private void ResponseTimerElapsed()
        {
            TimeOutCount += 1;
            if (_remainingRetriesCount <= 0)
            {
                SignalCommunicationFailed();
                Dispose();
                return;
            }
            else
                _remainingRetriesCount--;

            _transportChannel.Clear();
            if (_executingCommand.IsSynchronizing)
                ContinueAfterTimeOut();
            else
            {
                _resynching = true;
                Send(new Synch(ApplicationProtocolConfiguration));
            }
        }

        /// <summary>
        /// Resends through Send, which also restarts the response timer for the command.
        /// </summary>
        private void BusyErrorTimerElapsed()
        {
            Send(_executingCommand);
        }

        private void StopTimersSignalCommFailed(string diagnosticsMessage)
        {
            Trace.WriteLine(diagnosticsMessage, "Xcp");
            StopTimers();
            SignalCommunicationFailed();
        }

        /// <summary>
        /// Does nothing when already detached, so both SignalFinished and Dispose can call it.
        /// </summary>
        private void StopListening()
        {
            if (_reader != null)
            {
                _reader.Listener = null;
                _reader = null;
            }
        }

    }
}
