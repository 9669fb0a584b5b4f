/*
 * Builds and parses the frames sent over the pipe: a fixed header struct, marshaled to bytes,
 * followed by the content bytes. PackageBuffer fills the header with the marker, type, serial and
 * content length, then puts it in front of the content. GetHeader reads a header back from the
 * first HeaderSize bytes. The UnpackageBuffer overloads check the marker, and check that the
 * buffer holds the whole declared content, before copying it out. Failures come back as null
 * rather than exceptions, and ChannelServer's read loop relies on that.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;

namespace Evritra.Voice.Message
{
    internal class ChannelPackage
    {
        /// <summary>
        /// Marker byte every header must carry. GetHeader on a too-short buffer yields a flag of 0,
        /// so the comparisons against this value reject such input.
        /// </summary>
        public const byte PACK_FLAG = 0x37;
        /// <summary>
        /// Marshaled size of the header struct, layout padding included. Content always starts at
        /// this offset, and the receive side uses the same size to cut frames.
        /// </summary>
        public static int HeaderSize = Marshal.SizeOf(typeof(ChannelPackageHeader));

        /// <summary>
        /// Package buffer with header and content
        /// </summary>
        /// <param name="type"></param>
        /// <param name="serialnum"></param>
        /// <param name="content"></param>
        /// <param name="length"></param>
        /// <returns></returns>
        public static byte[] PackageBuffer(byte type, ushort serialnum, byte[] content, int length)
        {
            // Example: 5 content bytes give a buffer of HeaderSize + 5 bytes, with the content
            // starting at offset HeaderSize.
            byte[] buffer = new byte[HeaderSize + content.Length];
            ChannelPackageHeader hdr = new ChannelPackageHeader();
            hdr.flag = ChannelPackage.PACK_FLAG;
            hdr.type = type;
            hdr.serialnum = serialnum;
            hdr.contentLength = content.Length;

            // The struct is marshaled into unmanaged memory and copied back out, so the header
            // bytes follow its declared interop layout rather than its managed layout.
            IntPtr hdrPtr = Marshal.AllocHGlobal(HeaderSize);
            Marshal.StructureToPtr(hdr, hdrPtr, false);
            Marshal.Copy(hdrPtr, buffer, 0, HeaderSize);
            Marshal.FreeHGlobal(hdrPtr);

            Buffer.BlockCopy(content, 0, buffer, HeaderSize, content.Length);

            return buffer;
        }

        /// <summary>
        /// HEAD + BUFFER -> BUFFER
        /// </summary>
        /// <param name="hdr"></param>
        /// <param name="buffer"></param>
        /// <returns></returns>
        public static byte[] UnpackageBuffer(ChannelPackageHeader hdr, byte[] buffer)
        {
            // Both checks must pass before copying, otherwise the block copy would read past the
            // end of the buffer; either failure is reported as null.
            if (hdr.flag != ChannelPackage.PACK_FLAG)
            {
                return null;
            }
            if ((hdr.contentLength < 0) || (buffer.Length - HeaderSize < hdr.contentLength))
            {
                return null;
            }

            byte[] content = new byte[hdr.contentLength];
            Buffer.BlockCopy(buffer, HeaderSize, content, 0, hdr.contentLength);

            return content;
        }

        /// <summary>
        /// HEAD + BUFFER -> BUFFER
        /// </summary>
        /// <param name="buffer"></param>
        /// <param name="length"></param>
        /// <param name="serialnum"></param>
        /// <returns></returns>
        public static byte[] UnpackageBuffer(byte[] buffer, ref int length, ref UInt16 serialnum)
        {
            // A buffer shorter than HeaderSize yields a default header whose flag is 0, so it
            // fails the marker check and null is returned.
            ChannelPackageHeader hdr = GetHeader(buffer);
            if (hdr.flag != ChannelPackage.PACK_FLAG)
            {
                return null;
            }
            if ((hdr.contentLength < 0) || (buffer.Length - HeaderSize < hdr.contentLength))
            {
                return null;
            }

            byte[] content = new byte[hdr.contentLength];
            Buffer.BlockCopy(buffer, HeaderSize, content, 0, hdr.contentLength);
            // The ref values are written only on success; on a null return the caller's length and
            // serialnum keep their previous values.
            length = hdr.contentLength;
            serialnum = hdr.serialnum;
            return content;
        }

        /// <summary>
        /// Get header struct from Buffer
        /// </summary>
        /// <param name="hdrBuf"></param>
        /// <returns></returns>
        public static ChannelPackageHeader GetHeader(byte[] hdrBuf)
        {
            ChannelPackageHeader hdr = new ChannelPackageHeader();

            // A short buffer leaves hdr at its default, with every field zero, instead of
            // throwing.
            if (hdrBuf.Length >= HeaderSize)
            {
                IntPtr hdrPtr = Marshal.AllocHGlobal(HeaderSize);
                Marshal.Copy(hdrBuf, 0, hdrPtr, HeaderSize);
                hdr = (ChannelPackageHeader)Marshal.PtrToStructure(hdrPtr, typeof(ChannelPackageHeader));
                Marshal.FreeHGlobal(hdrPtr);
            }

            return hdr;
        }
    }
}
