using System;
using System.Collections.Generic;

namespace SOLNOTEC.Devices
{
    /// <summary>
    /// One decoded AprilAire frame. A NACK frame carries a Status instead of Domain/
    /// Attribute/Data.
    /// </summary>
    public class AprilAireFrame
    {
        public byte   Sequence  { get; set; }
        public byte   Action    { get; set; }
        public byte   Domain    { get; set; }
        public byte   Attribute { get; set; }
        public byte   Status    { get; set; }
        public byte[] Data      { get; set; } = new byte[0];

        public bool isNack
        {
            // A NACK frame has only a Status octet, so Domain, Attribute and Data stay at their
            // defaults when this is true.
            get { return Action == AprilAireProtocol.cNack; }
        }

        /// <summary>One Data octet, or zero when the device sent fewer than asked.</summary>
        public byte at(int index)
        {
            // Out-of-range and negative indexes return 0 instead of throwing, so short replies
            // decode as zeros.
            if (index < 0 || index >= Data.Length)
            {
                return 0;
            }

            return Data[index];
        }

        public override string ToString()
        {
            if (isNack)
            {
                return string.Format("NACK seq=0x{0:X2} status=0x{1:X2}", Sequence, Status);
            }

            return string.Format("A={0} D={1} V={2} seq=0x{3:X2} [{4}]", Action, Domain, Attribute, Sequence, BitConverter.ToString(Data));
        }
    }

    /// <summary>
    /// AprilAire serial framing. Every multi-byte value is big endian; temperatures are
    /// half-degree Celsius octets. The checksum is a CRC-8 (polynomial x^8+x^5+x^4+1, seed 0).
    /// </summary>
    public static class AprilAireProtocol
    {
        public const byte cRevision   = 0x01;
        public const int  cMaxPayload = 512;

        // Action octet.
        public const byte cWrite        = 0x01;
        public const byte cReadRequest  = 0x02;
        public const byte cReadResponse = 0x03;
        public const byte cCos          = 0x05;
        public const byte cNack         = 0x06;

        // Attribute-definition domains.
        public const byte cSetup          = 0x01;
        public const byte cControl        = 0x02;
        public const byte cScheduling     = 0x03;
        public const byte cSensors        = 0x05;
        public const byte cStatus         = 0x07;
        public const byte cIdentification = 0x08;

        /// <summary>CRC-8, polynomial x^8+x^5+x^4+1, seed zero.</summary>
        public static byte crc(byte[] data, int offset, int count)
        {
            byte aCrc = 0;
            // Each byte is XORed in, then shifted eight times. 0x31 is the polynomial with the x^8
            // term dropped.
            for (int aIndex = offset; aIndex < offset + count; aIndex++)
            {
                aCrc ^= data[aIndex];
                for (int aBit = 0; aBit < 8; aBit++)
                {
                    aCrc = (byte)(((aCrc & 0x80) != 0) ? ((aCrc << 1) ^ 0x31) : (aCrc << 1));
                }
            }

            return aCrc;
        }

        /// <summary>
        /// Frame one request. Length covers the action octet through the data, so it is
        /// always Data.Length + 3. Data may be null or empty for requests with no operand.
        /// </summary>
        public static byte[] frame(byte sequence, byte action, byte domain, byte attribute, params byte[] data)
        {
            // Length counts action, domain and attribute (3) plus the data. With two data octets
            // it is 5, and the whole frame is 10: revision, sequence, two length octets, the body,
            // and the CRC.
            int aLength = 3 + ((data != null) ? data.Length : 0);
            byte[] aFrame = new byte[aLength + 5];
            aFrame[0] = cRevision;
            aFrame[1] = sequence;
            // The length goes out high byte first, so values up to 65535 fit.
            aFrame[2] = (byte)(aLength >> 8);
            aFrame[3] = (byte)aLength;
            aFrame[4] = action;
            aFrame[5] = domain;
            aFrame[6] = attribute;
            if (data != null)
            {
                Array.Copy(data, 0, aFrame, 7, data.Length);
            }

            // The CRC covers every octet before it, including the revision and sequence.
            aFrame[aFrame.Length - 1] = crc(aFrame, 0, aFrame.Length - 1);
            return aFrame;
        }

        /// <summary>0.5 degC resolution, sign in the top bit.</summary>
        public static byte encodeTemp(double celsius)
        {
            // Rounding goes to the nearest half degree, away from zero. 21.3 gives 43 halves,
            // which is 21 with the half bit set (raw 0x55).
            int aHalves = Math.Min((int)Math.Round(Math.Abs(celsius) * 2.0, MidpointRounding.AwayFromZero), 0x7F);
            // The whole degrees are capped at 63 because only 6 bits hold them. Anything hotter
            // encodes as 63 plus the half bit, so out-of-range values saturate instead of
            // wrapping.
            int aRaw = Math.Min(aHalves / 2, 0x3F) | ((aHalves % 2) == 1 ? 0x40 : 0);
            // The sign is set only when the rounded value is non-zero, so -0.2 encodes as plain 0
            // and not as negative zero.
            if (celsius < 0.0 && aHalves > 0)
            {
                aRaw |= 0x80;
            }

            return (byte)aRaw;
        }

        public static double decodeTemp(byte raw)
        {
            // This is the inverse of encodeTemp. Bits 0-5 are degrees, bit 6 adds 0.5, and bit 7
            // negates: 0xC2 is -2.5.
            double aMagnitude = (raw & 0x3F) + (((raw & 0x40) != 0) ? 0.5 : 0.0);
            return (((raw & 0x80) != 0) ? -aMagnitude : aMagnitude);
        }

        /// <summary>
        /// Split every complete, checksum-valid frame out of an accumulating serial buffer,
        /// leaving any partial frame in place. Bad leading octets and bad checksums are
        /// dropped a byte at a time so the stream can resynchronise.
        /// </summary>
        public static List<AprilAireFrame> split(List<byte> buffer)
        {
            List<AprilAireFrame> aFrames = new List<AprilAireFrame>();
            // Five octets is the smallest header plus CRC, and fewer than that cannot be parsed
            // yet.
            while (buffer.Count >= 5)
            {
                int aLength = (buffer[2] << 8) | buffer[3];
                // A wrong revision or an impossible length means the stream is misaligned.
                // Dropping a single octet lets the next position be tried as a frame start.
                if (buffer[0] != cRevision || aLength < 2 || aLength > cMaxPayload)
                {
                    buffer.RemoveAt(0);
                    continue;
                }

                int aTotal = aLength + 5;
                // The frame is incomplete, so it is left in the buffer to finish on the next call.
                if (buffer.Count < aTotal)
                {
                    break;
                }

                byte[] aFrame = buffer.GetRange(0, aTotal).ToArray();
                // On a bad CRC only the first octet is discarded, not the whole frame, because the
                // real frame may start inside it.
                if (crc(aFrame, 0, aTotal - 1) != aFrame[aTotal - 1])
                {
                    buffer.RemoveAt(0);
                    continue;
                }

                // The frame is removed before parsing, so a valid-CRC frame that is too short for
                // the data layout is still consumed and not re-read.
                buffer.RemoveRange(0, aTotal);

                AprilAireFrame aParsed = new AprilAireFrame();
                aParsed.Sequence = aFrame[1];
                aParsed.Action   = aFrame[4];
                if (aParsed.isNack)
                {
                    aParsed.Status = aFrame[5];
                }
                else
                {
                    // A non-NACK frame needs the action, domain and attribute octets. A shorter
                    // one passes the CRC but is dropped.
                    if (aLength < 3)
                    {
                        continue;
                    }
                    aParsed.Domain    = aFrame[5];
                    aParsed.Attribute = aFrame[6];
                    aParsed.Data      = new byte[aLength - 3];
                    Array.Copy(aFrame, 7, aParsed.Data, 0, aLength - 3);
                }

                aFrames.Add(aParsed);
            }

            return aFrames;
        }
    }
}
