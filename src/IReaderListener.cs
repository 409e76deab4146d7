/*
 * Receives packets sorted by kind: responses with the channel they came on, errors and events with
 * their codes, service requests with a raw code byte, and diagnostic text.
 */
using Obtanix.Utility;

namespace Obtanix.Xcp
{
    internal interface IReaderListener
    {
        void AcceptResponsePacket(ITransportChannel transportChannel, DataStream responseData);

        void AcceptErrorPacket(ErrorCode errorCode, DataStream errorInformation);

        void AcceptEventPacket(EventCode eventCode, DataStream eventData);

        void AcceptServiceRequestPacket(byte serviceReqCode, DataStream serviceReqData);

        void DiagnosticEventOccurred(string message);
    }
}
