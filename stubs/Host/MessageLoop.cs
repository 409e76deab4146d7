// Stand-in for the host program's UI thread.
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;

namespace Stubs
{
    /// <summary>One background thread running posted calls in order.</summary>
    public sealed class MessageLoop : ISynchronizeInvoke, IDisposable
    {
        private readonly BlockingCollection<PostedCall> _queue = new BlockingCollection<PostedCall>();
        private readonly Thread _thread;

        public MessageLoop()
        {
            _thread = new Thread(Run);
            _thread.IsBackground = true;
            _thread.Start();
        }

        public bool InvokeRequired
        {
            get { return Thread.CurrentThread != _thread; }
        }

        public IAsyncResult BeginInvoke(Delegate method, object[] args)
        {
            PostedCall call = new PostedCall(method, args);
            try
            {
                _queue.Add(call);
            }
            catch (InvalidOperationException)
            {
                // A closed loop drops what is posted to it, as a closed window would.
            }
            return call;
        }

        public object EndInvoke(IAsyncResult result)
        {
            PostedCall call = (PostedCall)result;
            call.AsyncWaitHandle.WaitOne();
            return call.Result;
        }

        public object Invoke(Delegate method, object[] args)
        {
            if (!InvokeRequired)
            {
                return Unwrap(method, args);
            }
            PostedCall call = new PostedCall(method, args);
            call.IsWaitedFor = true;
            _queue.Add(call);
            call.AsyncWaitHandle.WaitOne();
            if (call.Exception != null)
            {
                ExceptionDispatchInfo.Capture(call.Exception).Throw();
            }
            return call.Result;
        }

        /// <summary>Runs the action on the loop thread and waits for it.</summary>
        public void Invoke(Action action)
        {
            Invoke(action, null);
        }

        public void Dispose()
        {
            _queue.CompleteAdding();
        }

        private void Run()
        {
            foreach (PostedCall call in _queue.GetConsumingEnumerable())
            {
                try
                {
                    call.Result = Unwrap(call.Method, call.Args);
                }
                catch (Exception exception)
                {
                    call.Exception = exception;
                    if (!call.IsWaitedFor)
                    {
                        Console.Error.WriteLine(exception);
                    }
                }
                call.Done.Set();
            }
        }

        private static object Unwrap(Delegate method, object[] args)
        {
            try
            {
                return method.DynamicInvoke(args);
            }
            catch (TargetInvocationException exception) when (exception.InnerException != null)
            {
                ExceptionDispatchInfo.Capture(exception.InnerException).Throw();
                throw;
            }
        }

        private sealed class PostedCall : IAsyncResult
        {
            public PostedCall(Delegate method, object[] args)
            {
                Method = method;
                Args = args;
            }

            public Delegate Method { get; }

            public object[] Args { get; }

            public object Result { get; set; }

            public Exception Exception { get; set; }

            /// <summary>True for Invoke, which rethrows the exception instead of logging it.</summary>
            public bool IsWaitedFor { get; set; }

            public ManualResetEvent Done { get; } = new ManualResetEvent(false);

            public object AsyncState
            {
                get { return null; }
            }

            public WaitHandle AsyncWaitHandle
            {
                get { return Done; }
            }

            public bool CompletedSynchronously
            {
                get { return false; }
            }

            public bool IsCompleted
            {
                get { return Done.WaitOne(0); }
            }
        }
    }
}
