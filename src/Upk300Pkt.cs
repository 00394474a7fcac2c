/*
 * Builds and parses packets that start with 0x55 and end with 0x04: Create packs a command byte
 * and a payload, while Encode and Decode carry a WBMsg under the IR command with a length byte
 * before it, and Decode accepts either 0x04 or ACK after the payload.
 */
namespace Norberio
{
    namespace DevComm
    {
        public class Upk300Pkt : Msg
        {
            const byte START_PACKET = 0x55;
            public const byte TIMEOUT = 0x15;
            const byte EOP = 0x04;
            public const byte ACK = 0x06;

            public Upk300Pkt(int size) { _data = new byte[size]; }

            public Upk300Pkt(byte[] stream, int size)
            {
                _data = new byte[size];

                for (int i = 0; i < size; i++)
                    _data[i] = stream[i];
            }

            /// <summary>
            /// size must be the payload length plus 3, as Create computes it, since the payload
            /// starts at index 2 and EOP goes in the last byte.
            /// </summary>
            public Upk300Pkt(byte size, byte cmd, byte[] payload) : this(size)
            {
                _data[0] = START_PACKET;
                _data[1] = cmd;
                if (payload != null)
                {
                    for (int i = 0; i < payload.Length; i++)
                        _data[2 + i] = payload[i];
                }
                _data[size - 1] = EOP;
            }

            public enum CMD : byte
            {
                ID = 0x49,
                IR = 0x3D
            }

            public static Upk300Pkt Encode(WBMsg msg)
            {
                byte size = msg.Size;
                // Four extra bytes hold start, command, length and EOP, so a 9-byte message makes
                // a 13-byte packet with EOP at index 12.
                Upk300Pkt pkt = new Upk300Pkt(size + 4);

                pkt._data[0] = START_PACKET;
                pkt._data[1] = (byte)CMD.IR;
                pkt._data[2] = size;

                for (int i = 0; i < size; i++)
                    pkt._data[3 + i] = msg.Data[i];

                pkt._data[3 + size] = EOP;

                return pkt;
            }

            public static WBMsg Decode(byte[] data, int size)
            {
                WBMsg msg = null;

                // Anything shorter than five bytes or not starting with 0x55 0x3D yields null.
                if (size > 4)
                    if (data[0] == START_PACKET)
                        if (data[1] == (byte)CMD.IR)
                        {
                            // controllo che il dato ricevuto sia corretto
                            int payloadSize = data[2];

                            // The terminator must sit right after the declared payload and inside
                            // both size and the array; a length byte of 9 needs it at index 12.
                            if ((size != 0) && (3 + payloadSize < size) && (3 + payloadSize < data.Length) &&
                                ((data[3 + payloadSize] == ACK) || (data[3 + payloadSize] == EOP)))
                            {
                                byte[] wbMsg = new byte[payloadSize];

                                for (int i = 0; i < payloadSize; i++)
                                    wbMsg[i] = data[3 + i];

                                msg = WBMsg.CreateFromSream(wbMsg, payloadSize);
                            }
                        }

                return msg;
            }

            public static Upk300Pkt Create(byte cmd, byte[] payload)
            {
                byte size = 2 + 1;  // 2B sul protocollo + 1B EOP

                if (payload != null)
                    size += (byte)payload.Length;

                return new Upk300Pkt(size, cmd, payload);
            }
        }
    }
}
