/*
 * Sends a 'Q' revision query to one node and describes the reply. Send fills a request with group
 * 0 and the given serial, then hands it to the gateway with the caller's access password. It
 * returns a GetNodeRevisionAnswer holding software and hardware revisions, node type, RSSI and an
 * optional bootloader revision.
 */
using System;
using Serializer;

namespace Classes
{
	public class GetNodeRevisionRequest : SerializedStuct
	{

		[SerializedType (Coding.Byte)]
		public byte Command { get { return (byte)'Q'; } }
		[SerializedType (Coding.Byte)]
		public byte Group { get; set; }
		[SerializedType (Coding.Integer3)]
		public uint NodeSerialID { get; set; }

		public static GetNodeRevisionAnswer Send(
			TempReportCore.AccessControl.Password access,
			ref Range TxPower,
			uint nodeSerialId)
		{
			var request = new GetNodeRevisionRequest();
			request.NodeSerialID = nodeSerialId;
			request.Group = 0;
			// TxPower is passed on by ref, so the gateway call can change the caller's variable;
			// the serial is given both in the request and as a separate argument.
			return TempReportCore.Gateway.sendMessageToNode<GetNodeRevisionAnswer>(access,nodeSerialId,ref TxPower,request);
		}

	}

	public class GetNodeRevisionAnswer : NodeAnswerStuct
	{

		[SerializedType (Coding.Struct)]
		public Revision SoftwareRevision { get; set; }
		[SerializedType (Coding.Struct)]
		public Revision HardwareRevision { get; set; }
		[SerializedType (Coding.Byte)]
		public RFNodeType Type { get; set; }
		[SerializedType (Coding.Byte)]
		public RSSI RSSI { get; set; }
		[Optional]
		[SerializedType (Coding.Struct)]
		public Revision BootloaderRevision { get; set; }

	}
}
