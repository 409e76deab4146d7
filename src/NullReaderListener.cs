/*
 * Every reader-listener callback is empty, so response, error, event and service-request packets
 * and diagnostic messages passed to it are dropped.
 */
namespace Obtanix.Xcp
{
	class NullReaderListener : IReaderListener
	{
		#region IReaderListener Members

		public void AcceptResponsePacket(ITransportChannel transportChannel, Obtanix.Utility.DataStream responseData)
		{
		}

		public void AcceptErrorPacket(ErrorCode errorCode, Obtanix.Utility.DataStream errorInformation)
		{
		}

		public void AcceptEventPacket(EventCode eventCode, Obtanix.Utility.DataStream eventData)
		{
		}

		public void AcceptServiceRequestPacket(byte serviceReqCode, Obtanix.Utility.DataStream serviceReqData)
		{
		}

		public void DiagnosticEventOccurred(string message)
		{
		}
		#endregion
	}
}
