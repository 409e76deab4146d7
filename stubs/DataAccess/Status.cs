// Stand-in for the host framework's session status (Obtanix.DataAccess).
namespace Obtanix.DataAccess
{
    public class Status : IProgressIndicator
    {
        public Status(SessionStatus status)
        {
            Value = status;
        }

        public enum SessionStatus
        {
            InitialConnectPending,
            IdentifyingDevice,
            Connecting,
            Connected,
            Reconnecting,
            RemovedPending
        }

        public SessionStatus Value { get; }

        public bool IsConnectedStatus
        {
            get { return Value == SessionStatus.Connected; }
        }

        public bool IsDisposedStatus
        {
            get { return Value == SessionStatus.RemovedPending; }
        }

        public bool IsReconnectingStatus
        {
            get { return Value == SessionStatus.Reconnecting; }
        }

        public override bool Equals(object obj)
        {
            Status other = obj as Status;
            return other != null && other.Value == Value;
        }

        public override int GetHashCode()
        {
            return Value.GetHashCode();
        }

        public override string ToString()
        {
            return Value.ToString();
        }
    }
}
