/*
 * Declares the handler signature that receives a client type's raw byte payload.
 */
using System;
using Evritra.Voice.Common;

namespace Evritra.Voice.Message
{
	public delegate void DataEventHandler(ClientType clientType, byte[] clientData, UInt16 serialNum);
}
