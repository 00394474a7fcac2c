/*
 * Holds the five header bytes that WBMsg writes in order at indices 0 to 4; the values are set at
 * construction and are read-only afterwards.
 */
namespace Norberio
{
    namespace DevComm
{
        public class WBMsgHeader
        {
            public const int SIZE = 5;
            /// <summary>
            /// Keeps the low six bits of the status byte, which WBMsg reads as its response code.
            /// </summary>
            public const int RESP_CODE_MASK = 0x3F; // 0 0 1 1 1 1 1 1 

            public WBMsgHeader(byte src, byte dest, byte token, byte size, byte status)
            {
                _src = src;
                _dest = dest;
                _token = token;
                _size = size;
                _status = status;
            }

            public byte Source { get { return _src; } }
            public byte Dest { get { return _dest; } }
            public byte Token { get { return _token; } }
            public byte Size { get { return _size; } }
            public byte Status { get { return _status; } }

            byte _src;
            byte _dest;
            byte _token;
            byte _size;
            byte _status;
        }
    }
}
