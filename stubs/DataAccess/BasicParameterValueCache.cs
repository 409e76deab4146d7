// Stand-in for the host framework's scalar value cache base class (Obtanix.DataAccess).
using System;
using Obtanix.Sid.Descriptors;

namespace Obtanix.DataAccess
{
    /// <summary>The value cache base a protocol plug-in derives from.</summary>
    public abstract class BasicParameterValueCache : IBasicParameterValueCache
    {
        private WriteFinishedDelegate _writeFinished;

        protected BasicParameterValueCache(ISession session, ParameterDescriptor descriptor)
        {
            Session = session;
            Descriptor = descriptor;
        }

        protected BasicParameterValueCache(BasicParameterValueCache other)
            : this(other.Session, other.Descriptor)
        {
        }

        public ISession Session { get; }

        public ParameterDescriptor Descriptor { get; }

        /// <summary>Null until read; cleared on a failed read.</summary>
        public TextValue Value { get; private set; }

        public event Action ValueUpdated;

        public abstract bool IsWriting { get; }

        public abstract IBasicParameterValueCache Clone();

        public abstract void UpdateValue(int priority);

        public abstract void AbortReadRequest();

        /// <summary>One write at a time: a second one before the first has finished throws.</summary>
        public void WriteValue(TextValue value, WriteFinishedDelegate writeFinished, int priority)
        {
            if (IsWriting)
                throw new InvalidOperationException("A write is still pending");
            _writeFinished = writeFinished;
            BeginWrite(value, priority);
        }

        protected abstract void BeginWrite(TextValue value, int priority, object writeLock = null);

        protected abstract void AbortWrite();

        protected void ReadValueFinished(bool succeeded, TextValue value)
        {
            Value = succeeded ? value : null;
            ValueUpdated?.Invoke();
        }

        protected void WriteOperationFinished(bool succeeded, TextValue value)
        {
            if (succeeded)
            {
                Value = value;
                ValueUpdated?.Invoke();
            }
            WriteFinishedDelegate writeFinished = _writeFinished;
            _writeFinished = null;
            writeFinished?.Invoke(succeeded);
        }
    }
}
