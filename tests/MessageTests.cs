/*
 * Checks the byte layouts of WBMsg and its two framings without opening a port. The WBMsg tests
 * fix the order of header, command, payload and XOR checksum and the rules for rejecting bad
 * input. The NETv2Pkt tests fix the start, end and escape bytes and a decoder that keeps state
 * between calls. The Upk300Pkt tests fix how a message is wrapped in an IR packet.
 */
using System.Linq;
using Norberio.DevComm;
using Xunit;

// CommMgr keeps the USB handle in a static field and WBMsg its token: no test runs beside another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Norberio.DevComm.Tests
{
    public class WBMsgTests
    {
        [Fact]
        public void Create_ComposesHeaderCommandPayloadAndChecksum()
        {
            WBMsg msg = WBMsg.Create(WBMsg.CMD.ECHO, 1, new byte[] { 0xAA, 0xBB });
            byte token = msg.Header.Token;

            // The bytes are: source 0, dest 1, token, payload size 2, response byte 00, command
            // 08, payload AA BB, then the XOR of all the bytes before it. Since
            // 00^01^02^00^08^AA^BB is 1A, the checksum is 1A^token.
            Assert.Equal(new byte[] { 0x00, 0x01, token, 0x02, 0x00, 0x08, 0xAA, 0xBB, (byte)(0x1A ^ token) }, msg.Data);
            Assert.Equal(9, msg.Size);
            Assert.Equal(WBMsg.CMD.ECHO, msg.Command);
            Assert.Equal(new byte[] { 0xAA, 0xBB }, msg.Payload);
        }

        [Fact]
        public void Create_TokenRollsOverFrom255To0()
        {
            byte token = WBMsg.Create(WBMsg.CMD.STATUS, 1, null).Header.Token;
            // Creates messages until the shared token reaches 255, so the test works from whatever
            // value earlier tests left.
            while (token != 255)
                token = WBMsg.Create(WBMsg.CMD.STATUS, 1, null).Header.Token;

            Assert.Equal(0, WBMsg.Create(WBMsg.CMD.STATUS, 1, null).Header.Token);
            Assert.Equal(1, WBMsg.Create(WBMsg.CMD.STATUS, 1, null).Header.Token);
        }

        [Fact]
        public void CreateFromSream_ReadsMessageAndMasksTopStatusBits()
        {
            // The bytes are: source 1, dest 0, token 7, size 1, response byte C2, command 0D,
            // payload 05, and checksum CD, the XOR of the seven bytes before it.
            byte[] data = { 0x01, 0x00, 0x07, 0x01, 0xC2, 0x0D, 0x05, 0xCD };

            WBMsg msg = WBMsg.CreateFromSream(data, data.Length);

            Assert.Equal(1, msg.Header.Source);
            Assert.Equal(0, msg.Header.Dest);
            Assert.Equal(7, msg.Header.Token);
            Assert.Equal(WBMsg.CMD.STATUS, msg.Command);
            Assert.Equal(new byte[] { 0x05 }, msg.Payload);
            Assert.Equal(WBMsg.RespCode.NET_BUSY, msg.ResponseCode);
        }

        [Fact]
        public void CreateFromSream_RejectsShortOrCorruptBytes()
        {
            byte[] data = { 0x01, 0x00, 0x07, 0x01, 0xC2, 0x0D, 0x05, 0xCD };

            Assert.Null(WBMsg.CreateFromSream(null, 8));
            Assert.Null(WBMsg.CreateFromSream(data, 6));   // header and command only
            Assert.Null(WBMsg.CreateFromSream(data, 7));   // size byte asks for one more
            Assert.Null(WBMsg.CreateFromSream(data, 9));   // longer than the stream
            data[7] = 0xCC;
            // Changing the checksum from CD to CC breaks the XOR check.
            Assert.Null(WBMsg.CreateFromSream(data, 8));   // checksum
        }
    }

    public class NETv2PktTests
    {
        // 00 01 10 03 00 08 C0 C1 7D 66 framed, with C0, C1 and 7D escaped
        static readonly byte[] Frame = { 0xC0, 0x00, 0x01, 0x10, 0x03, 0x00, 0x08, 0x7D, 0xE0, 0x7D, 0xE1, 0x7D, 0x5D, 0x66, 0xC1 };
        /// <summary>
        /// Escaping writes 7D and then the byte XOR 20, so C0, C1 and 7D become 7D E0, 7D E1 and 7D
        /// 5D. The checksum 66 is the XOR of the nine bytes before it.
        /// </summary>
        static readonly byte[] Message = { 0x00, 0x01, 0x10, 0x03, 0x00, 0x08, 0xC0, 0xC1, 0x7D, 0x66 };

        [Fact]
        public void Encode_FramesAndEscapesReservedBytes()
        {
            WBMsg msg = new WBMsg(new WBMsgHeader(0, 1, 0x10, 3, 0), WBMsg.CMD.ECHO, new byte[] { 0xC0, 0xC1, 0x7D });

            NETv2Pkt pkt = NETv2Pkt.Encode(msg);

            Assert.Equal(Frame.Length, pkt.Size);
            Assert.Equal(Frame, pkt.Data.Take(pkt.Size));
            // Each byte prints as two hex digits followed by a space, the last one included.
            Assert.Equal("C0 00 01 10 03 00 08 7D E0 7D E1 7D 5D 66 C1 ", pkt.ToString());
        }

        [Fact]
        public void Decode_UnescapesFrame()
        {
            WBMsg msg = new NETv2Pkt().Decode(Frame, Frame.Length);

            Assert.Equal(Message, msg.Data);
            Assert.Equal(new byte[] { 0xC0, 0xC1, 0x7D }, msg.Payload);
        }

        [Fact]
        public void Decode_KeepsStateAcrossCalls()
        {
            NETv2Pkt decoder = new NETv2Pkt();

            // The decoder keeps the pending escape, so the next call, which starts with E0, still
            // yields C0.
            Assert.Null(decoder.Decode(Frame.Take(8).ToArray(), 8));   // ends just after an escape byte
            Assert.Equal(Message, decoder.Decode(Frame.Skip(8).ToArray(), Frame.Length - 8).Data);
        }

        [Fact]
        public void Decode_RestartsOnBofSkipsBadFrameAndMovesStartPastGoodOne()
        {
            // The checksum 00 does not match 19, the XOR of the bytes before it, so this frame is
            // dropped.
            byte[] bad = { 0xC0, 0x00, 0x01, 0x10, 0x00, 0x00, 0x08, 0x00, 0xC1 };
            byte[] data = new byte[] { 0xC0, 0x01, 0x02, 0x7D }.Concat(bad).Concat(Frame).Concat(new byte[] { 0xC0, 0x01 }).ToArray();
            int start = 0;

            WBMsg msg = new NETv2Pkt().Decode(data, data.Length, ref start);

            Assert.Equal(Message, msg.Data);
            // start ends at 4 + 9 + 15 = 28, just past the good frame's C1, leaving the trailing
            // C0 01 for a later call.
            Assert.Equal(4 + bad.Length + Frame.Length, start);
        }
    }

    public class Upk300PktTests
    {
        static readonly byte[] Message = { 0x01, 0x00, 0x07, 0x01, 0x00, 0x0D, 0x05, 0x0F };

        [Fact]
        public void Encode_WrapsMessageInIrPacket()
        {
            Upk300Pkt pkt = Upk300Pkt.Encode(WBMsg.CreateFromSream(Message, Message.Length));

            // The packet holds the start byte, IR command 3D, a byte 08 equal to the message
            // length, the eight message bytes, and end byte 04.
            Assert.Equal(new byte[] { 0x55, 0x3D, 0x08, 0x01, 0x00, 0x07, 0x01, 0x00, 0x0D, 0x05, 0x0F, 0x04 }, pkt.Data);
        }

        [Fact]
        public void Decode_ReadsMessageClosedByEopOrAck()
        {
            byte[] data = { 0x55, 0x3D, 0x08, 0x01, 0x00, 0x07, 0x01, 0x00, 0x0D, 0x05, 0x0F, 0x04 };

            Assert.Equal(Message, Upk300Pkt.Decode(data, data.Length).Data);
            data[11] = Upk300Pkt.ACK;
            Assert.Equal(Message, Upk300Pkt.Decode(data, data.Length).Data);
        }

        [Fact]
        public void Decode_GivesNullForShortBufferOtherCommandOrMissingEnd()
        {
            byte[] data = { 0x55, 0x3D, 0x08, 0x01, 0x00, 0x07, 0x01, 0x00, 0x0D, 0x05, 0x0F, 0x04 };

            // Four bytes are too few, eleven lack the end byte, and command 49 in place of 3D is
            // not an IR packet.
            Assert.Null(Upk300Pkt.Decode(data, 4));
            Assert.Null(Upk300Pkt.Decode(data, 11));
            data[1] = 0x49;
            Assert.Null(Upk300Pkt.Decode(data, data.Length));
        }

        [Fact]
        public void Create_WritesStartCommandPayloadEnd()
        {
            Assert.Equal(new byte[] { 0x55, 0x49, 0x04 }, Upk300Pkt.Create((byte)Upk300Pkt.CMD.ID, null).Data);
            // An IR payload goes between the command and end bytes with no length byte.
            Assert.Equal(new byte[] { 0x55, 0x3D, 0x01, 0x02, 0x04 }, Upk300Pkt.Create((byte)Upk300Pkt.CMD.IR, new byte[] { 0x01, 0x02 }).Data);
        }
    }
}
