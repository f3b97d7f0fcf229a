/*
 * Builds a one-byte dongle request whose only field is always 0x00.
 */
using System;
using Serializer;

namespace Classes
{
	public class DongleGetRevisionRequest : SerializedStuct
	{
		[SerializedType (Coding.Byte)]
		public byte Command { get { return 0x00; }  }
	}

}
