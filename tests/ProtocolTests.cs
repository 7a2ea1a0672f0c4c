/*
 * Checks the frame codec, the temperature encoding and the address check as pure functions, with
 * no sockets. Frames are built, corrupted and split from one buffer, and the inline cases pin
 * exact byte and text results.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using SOLNOTEC.Devices;
using Xunit;

namespace SOLNOTEC.Tests
{
    public class ProtocolTests
    {
        [Fact]
        public void Frame_carries_length_and_crc()
        {
            // The CRC is checked against its result for the ASCII digits 1 to 9.
            Assert.Equal(0xA2, AprilAireProtocol.crc(Encoding.ASCII.GetBytes("123456789"), 0, 9));
            byte[] lhFrame = AprilAireProtocol.frame(7, 1, 2, 1, 3, 4);
            // A frame is a leading 1, the sequence, a two-byte length counting the bytes up to the
            // CRC, those bytes, then a CRC over everything before it: frame(7, 1, 2, 1, 3, 4) gets
            // length 0, 5.
            Assert.Equal(new byte[] { 1, 7, 0, 5, 1, 2, 1, 3, 4 }, lhFrame.Take(9));
            Assert.Equal(AprilAireProtocol.crc(lhFrame, 0, 9), lhFrame[9]);
            Assert.Equal(new byte[] { 1, 1, 0, 3, 2, 8, 2, 0xFB }, AprilAireProtocol.frame(1, 2, 8, 2));
        }

        [Fact]
        public void Split_resyncs_after_junk_and_bad_crc_and_keeps_a_partial_frame()
        {
            byte[] lhBad = AprilAireProtocol.frame(3, 3, 5, 2, 0, 42);
            lhBad[lhBad.Length - 1] ^= 0xFF;
            byte[] lhNack = { 1, 9, 0, 2, 6, 10, 0 };
            lhNack[6] = AprilAireProtocol.crc(lhNack, 0, 6);
            byte[] lhNext = AprilAireProtocol.frame(4, 5, 7, 8, 3);
            List<byte> lhBuffer = new List<byte> { 0xAA, 0x55 };
            // The buffer holds two junk bytes, a good frame, a frame with its CRC flipped, a
            // hand-built nack and the first six bytes of one more frame.
            lhBuffer.AddRange(AprilAireProtocol.frame(2, 3, 2, 1, 2, 2, 40, 48).Concat(lhBad).Concat(lhNack).Concat(lhNext.Take(6)));

            List<AprilAireFrame> lhFrames = AprilAireProtocol.split(lhBuffer);

            // Only the good frame and the nack come out; the junk and the bad frame are skipped,
            // and the partial frame stays in the buffer for the next split.
            Assert.Equal(2, lhFrames.Count);
            // The payload 3, 2, 1, 2, 2, 40, 48 prints its first three bytes as A, D and V and the
            // rest in hex.
            Assert.Equal("A=3 D=2 V=1 seq=0x02 [02-02-28-30]", lhFrames[0].ToString());
            Assert.True(lhFrames[1].isNack);
            // The nack's payload is 6 then 10, and it reports status 10 under its sequence 9.
            Assert.Equal(10, lhFrames[1].Status);
            Assert.Equal(9, lhFrames[1].Sequence);
            Assert.Equal(lhNext.Take(6), lhBuffer);
            lhBuffer.AddRange(lhNext.Skip(6));
            AprilAireFrame lhLast = Assert.Single(AprilAireProtocol.split(lhBuffer));
            // at indexes the bytes after A, D and V: frame(4, 5, 7, 8, 3) leaves one data byte, so
            // at(0) is 3, and at(1), past the end, reads as 0.
            Assert.Equal(3, lhLast.at(0));
            Assert.Equal(0, lhLast.at(1));
            Assert.Empty(lhBuffer);
        }

        [Theory]
        [InlineData(21.3, 0x55, 21.5)]
        [InlineData(-2.5, 0xC2, -2.5)]
        [InlineData(-0.2, 0x00, 0.0)]
        [InlineData(100.0, 0x7F, 63.5)]
        public void Temperatures_encode_in_half_degrees(double celsius, int raw, double decoded)
        {
            // Values round to the nearest half degree, 21.3 to 21.5 and -0.2 to 0, and 100 is held
            // at the largest code, which decodes as 63.5.
            Assert.Equal(raw, AprilAireProtocol.encodeTemp(celsius));
            Assert.Equal(decoded, AprilAireProtocol.decodeTemp((byte)raw));
        }

        [Theory]
        [InlineData("192.168.1.20", true)]
        [InlineData(" 192.168.1.20:8001 ", true)]
        [InlineData("10.1", false)]
        [InlineData("10.0.0.1:0", false)]
        [InlineData("10.0.0.1:65536", false)]
        [InlineData("10.0.0.1:http", false)]
        [InlineData("fe80::1", false)]
        [InlineData("thermostat.local", false)]
        public void isAddress_takes_four_part_addresses_with_an_optional_port(string address, bool expected)
        {
            // Only dotted four-part addresses pass, after trimming, with an optional port from 1
            // to 65535; a short address, a port of 0, 65536 or text, an IPv6 address and a host
            // name all fail.
            Assert.Equal(expected, SOLNOTECAprilAire.isAddress(address));
        }
    }
}
