/*
 * Checks ChannelPackage's frame codec on its own: a packaged frame has the expected 8-byte header
 * and unpacks to the same content, length and serial, while short frames or a wrong marker are
 * refused.
 */
using System.Linq;
using System.Text;
using Evritra.Voice.Message;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Evritra.Voice.Message.Tests
{
    public class ChannelPackageTests
    {
        [Fact]
        public void PackagedFrameReadsBack()
        {
            byte[] content = Encoding.UTF8.GetBytes("hello");
            byte[] frame = ChannelPackage.PackageBuffer((byte)PackageType.Response, 513, content, content.Length);

            // Marker byte, type 1 (Response), serial 513 = 0x0201 stored low byte first as 0x01
            // 0x02, then length 5 as four little-endian bytes.
            Assert.Equal(new byte[] { 0x37, 1, 0x01, 0x02, 5, 0, 0, 0 }, frame.Take(8).ToArray());
            int length = 0;
            ushort serial = 0;
            Assert.Equal(content, ChannelPackage.UnpackageBuffer(frame, ref length, ref serial));
            Assert.Equal(5, length);
            Assert.Equal(513, serial);
        }

        [Fact]
        public void WrongMarkerOrShortBufferIsRefused()
        {
            byte[] content = Encoding.UTF8.GetBytes("hello");
            byte[] frame = ChannelPackage.PackageBuffer((byte)PackageType.Request, 1, content, content.Length);
            int length = 0;
            ushort serial = 0;

            // One byte short of the length the header declares, so unpacking yields null.
            Assert.Null(ChannelPackage.UnpackageBuffer(frame.Take(frame.Length - 1).ToArray(), ref length, ref serial));
            // The header declares 5 content bytes, but only 2 follow the 8 header bytes.
            Assert.Null(ChannelPackage.UnpackageBuffer(ChannelPackage.GetHeader(frame), frame.Take(10).ToArray()));
            frame[0] = 0x38;
            Assert.Null(ChannelPackage.UnpackageBuffer(frame, ref length, ref serial));
            // The length is still 0 after the refused calls.
            Assert.Equal(0, length);
        }
    }
}
