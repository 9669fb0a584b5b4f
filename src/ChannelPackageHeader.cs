using System;
using System.Runtime.InteropServices;

namespace Evritra.Voice.Message
{
    /// <summary>
    /// Frame header: marker, package type, serial number and content length, 8 bytes in all
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct ChannelPackageHeader
    {
        public byte flag;
        public byte type;
        public UInt16 serialnum;
        public int contentLength;
    }
}
