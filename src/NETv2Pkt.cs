/*
 * Frames a WBMsg for a byte link and recovers WBMsg values from received bytes. Encode wraps the
 * message bytes between 0xC0 and 0xC1 and escapes any of these three special bytes as 0x7D
 * followed by the byte XORed with 0x20. Decode runs a two-state machine whose buffer, index and
 * escape flag live in the instance, so frames split across calls are only reassembled when the
 * same instance is fed the continuous stream.
 */
using System;

namespace Norberio
{
    namespace DevComm
    {
        public class NETv2Pkt : Msg
        {
            const byte WP_BOF = 0xC0;
            const byte WP_EOF = 0xC1;
            const byte WP_ESC = 0x7D;
            const byte WP_XOR = 0x20;
            enum DecodeStatus { IDLE, RX };
            /// <summary>
            /// Both the encode output buffer and the decode collection buffer have this size; a
            /// decoded frame longer than this is dropped.
            /// </summary>
            const int PKT_MAX_SIZE = 128;
            /// <summary>
            /// Count of used bytes in _data, set by Encode; it stays 0 on an instance used only for
            /// decoding.
            /// </summary>
            byte _size;

            byte[] _rxData;
            int _rxIdx;
            DecodeStatus _decStatus;
            bool _bByteStuffing;

            public NETv2Pkt()
            {
                _data = new Byte[PKT_MAX_SIZE];
                _rxData = new Byte[PKT_MAX_SIZE];
                _rxIdx = 0;
                _decStatus = DecodeStatus.IDLE;
            }

            public static NETv2Pkt Encode(WBMsg msg)
            {
                NETv2Pkt pkt = new NETv2Pkt();

                pkt._data[0] = WP_BOF;

                byte i = 1;
                for (int k=0; k<msg.Size; k++)
                {
                    byte c = msg.Data[k];

                    // byte stuffing
                    switch (c)
                    {
                        // For example, a message byte 0xC0 is sent as 0x7D 0xE0, and 0x7D is sent
                        // as 0x7D 0x5D.
                        case WP_ESC:
                        case WP_BOF:
                        case WP_EOF:
                            pkt._data[i++] = WP_ESC;
                            c ^= WP_XOR;
                            pkt._data[i++] = c;
                            break;
                        default:
                            pkt._data[i++] = c;
                            break;

                    }
                }
                pkt._data[i++] = WP_EOF;

                // Size includes both delimiters, so a 9-byte message with no special bytes gives
                // 11.
                pkt._size = i;

                return pkt;
            }

            // Si tratta di un automa:
            // stato iniziale: IDLE
            // continua a collezionare i dati (aumentando _rxIdx),
            // le transazioni fra stati avvengono mediante lo switch
            //
            public WBMsg Decode(byte[] data, int size, ref int start)
            {
                byte c;
                bool cont = true;
                int i;
                WBMsg msg = null;

                // Bytes before a 0xC0 are ignored, and a 0xC0 inside a frame discards whatever was
                // collected and starts the frame again.
                for (i = start; i < size; i++)
                {
                    // cont is cleared only after a valid message, so the loop stops one step later
                    // with i already just past the 0xC1.
                    if (!cont) break;

                    c = data[i];

                    switch (_decStatus)
                    {
                        case DecodeStatus.IDLE:
                            if (c == WP_BOF)
                            {
                                _rxIdx = 0;
                                _bByteStuffing = false;
                                _decStatus = DecodeStatus.RX;
                            }
                            break;
                        case DecodeStatus.RX:
                            switch (c)
                            {
                                case WP_BOF:
                                    _rxIdx = 0;
                                    _bByteStuffing = false;
                                    break;
                                case WP_EOF:
                                    // A frame that fails length or checksum checks yields null and
                                    // scanning continues, so a later frame in the same buffer can
                                    // still be returned.
                                    msg = WBMsg.CreateFromSream(_rxData, _rxIdx);
                                    _decStatus = DecodeStatus.IDLE;
                                    if (msg != null) { cont = false; }
                                    break;
                                default:
                                    // byte unstuffing
                                    if (ByteStuffed(ref c))
                                    {
                                        // On overflow the partial frame is abandoned and the
                                        // machine waits for the next 0xC0.
                                        if (_rxIdx < PKT_MAX_SIZE)
                                            _rxData[_rxIdx++] = c;
                                        else
                                            _decStatus = DecodeStatus.IDLE;
                                    }
                                    break;
                            }
                            break;
                    }
                }
                // start comes back pointing after the frame just returned, or equal to size when
                // the buffer ran out; calling again with it yields the next message.
                start = i;

                return msg;

            }

            public WBMsg Decode(byte[] data, int size)
            {
                int start = 0;
                return Decode(data, size, ref start);
            }

            /// <summary>
            /// An escape byte sets the flag and returns false so it is not stored; the byte after
            /// it is XORed back, e.g. 0xE0 becomes 0xC0, and stored.
            /// </summary>
            bool ByteStuffed(ref byte data)
            {
                bool write = true;

                if (!_bByteStuffing)
                {
                    if (data == WP_ESC)
                    {
                        _bByteStuffing = true;
                        write = false;
                    }
                }
                else
                {
                    data ^= WP_XOR;
                    _bByteStuffing = false;
                    write = true;
                }

                return write;
            }

            public override byte Size { get { return _size; } }
        }
    }
}
