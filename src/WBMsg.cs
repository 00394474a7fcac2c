/*
 * Represents the message carried inside both packet kinds: five header bytes (source, destination,
 * token, payload length, status), one command byte, the payload, then a checksum that is the XOR
 * of all earlier bytes. Create builds outgoing messages and stamps each with a token from a
 * process-wide counter, while CreateFromSream parses received bytes and returns null unless length
 * and checksum agree. The low six bits of the status byte give the response code, and
 * WBMsgResponseEventArgs carries an address, command, sub-command and response code to handlers.
 */
using System;

namespace Norberio
{
    namespace DevComm
    {
        public class WBMsg : Msg
        {
            /// <summary>
            /// Index where the payload starts: 5 header bytes plus the command byte gives 6.
            /// </summary>
            private const int DATA_OFFSET = WBMsgHeader.SIZE + 1; // header + comando

            private WBMsgHeader _header;
            private CMD _cmd;    // _cmd va considerato come parte del payload?!!!
            private byte[] _payload;
            private static byte _token;

            public WBMsgHeader Header { get { return _header; } }
            public CMD Command { get { return _cmd; } }
            /// <summary>
            /// Computed from the header, not from the array: a 2-byte payload gives 6 + 2 + 1 = 9.
            /// </summary>
            public override byte Size { get { return (byte)(DATA_OFFSET + _header.Size + 1); } } // il +1 è per il checksum
            public byte[] Payload { get { return _payload; } }
            public int PayloadSize { get { return _payload.Length; } }
            /// <summary>
            /// Only the low six bits of the status count, so a status of 0x45 reads as 5,
            /// INVALID_CRC.
            /// </summary>
            public RespCode ResponseCode { get { return (RespCode)(Header.Status & WBMsgHeader.RESP_CODE_MASK); } }

            static WBMsg() { _token = 0; }

            public WBMsg(WBMsgHeader header, CMD cmd, byte[] payload)
            {
                // alloca la memoria per il messaggio
                int size = DATA_OFFSET + header.Size + 1;
                _data = new byte[size];

                _header = header;

                _data[0] = _header.Source;
                _data[1] = _header.Dest;
                _data[2] = _header.Token;
                _data[3] = _header.Size;
                _data[4] = _header.Status;

                _cmd = cmd;

                // The command is stored as one byte, which holds every CMD value, the largest
                // being 253.
                _data[WBMsgHeader.SIZE] = (byte)_cmd;

                // With a null payload nothing is copied and Payload stays null; a non-null payload
                // must have at least header.Size elements.
                if (payload != null)
                {
                    _payload = new Byte[_header.Size];

                    for (int i = 0; i < _header.Size; i++)
                        _payload[i] = _data[DATA_OFFSET + i] = payload[i];
                }

                // The checksum is written last because it covers every byte placed before it.
                _data[DATA_OFFSET + _header.Size] = Checksum();
            }

            /// <summary>
            /// Copies length bytes and reads header, command and payload from them without any
            /// checks; CreateFromSream performs those checks before calling this.
            /// </summary>
            public WBMsg(byte[] data, int length)
            {
                _data = new byte[length];

                for (int i = 0; i < length; i++)
                    _data[i] = data[i];

                _header = new WBMsgHeader(_data[0], _data[1], _data[2], _data[3], _data[4]);
                _cmd = (CMD)_data[WBMsgHeader.SIZE];

                _payload = new Byte[_header.Size];

                for (int i = 0; i < _header.Size; i++)
                    _payload[i] = _data[DATA_OFFSET + i];
            }

            /// <summary>
            /// Crea un nuovo messaggio nel giusto formato
            /// </summary>
            /// <param name="cmd">Comando da trasmettere</param>
            /// <param name="dest">uD di destinazione</param>
            /// <param name="payload">supporto per il messaggio</param>
            /// <returns></returns>
            public static WBMsg Create(CMD cmd, byte dest, byte[] payload)
            {
                WBMsgHeader header;

                // compose message header
                if (payload != null)
                    header = new WBMsgHeader(0, dest, _token, (byte)payload.Length, 0);
                else
                    header = new WBMsgHeader(0, dest, _token, 0, 0);

                // The counter is a static byte, so it wraps from 255 to 0 and is shared by every
                // message created in the process.
                _token++;
                _token &= 0xFF;

                return new WBMsg(header, cmd, payload);
            }

            public static WBMsg CreateFromSream(byte[] stream, int length)
            {
                // Rejects a null stream, a length too short for header, command and a checksum, or
                // a length beyond the array.
                if (stream == null || length <= DATA_OFFSET || length > stream.Length)
                    return null;

                // stream[3] is the payload length, so a value of 2 needs at least 9 bytes; bytes
                // after the checksum are copied but ignored.
                if (length < DATA_OFFSET + stream[3] + 1)
                    return null;

                WBMsg msg = new WBMsg(stream, length);

                if (msg.IsValid())
                    return msg;

                return null;
            }

            byte Checksum()
            {
                // calculate checksum
                byte checksum = 0;

                // The range covers header, command and payload, e.g. indices 0 to 7 for a 2-byte
                // payload.
                int end = DATA_OFFSET + _header.Size; // il checksum segue il payload
                for (int i = 0; i < end; i++)
                    checksum = (byte)(checksum ^ _data[i]);

                return checksum;
            }

            bool IsValid()
            {
                byte checksum = Checksum();

                // The stored checksum is the byte right after the payload.
                return (_data[DATA_OFFSET + _header.Size] == checksum);
            }

            public enum CMD : int
            {
                OPEN = 0,
                CLOSE = 1,
                ID = 2,
                SERIAL = 3,
                WHO = 4,
                PASSWD = 5,
                APPVER = 6,
                BOOTVER = 7,
                ECHO = 8,
                STATUS = 13,
                EVENTS = 14,
                ERRORS = 15,
                BOOTLOADER = 16,
                /// <summary>
                /// FIRST_APP_CODE and NAME share the value 32.
                /// </summary>
                FIRST_APP_CODE = 32,
                NAME = 32,
                AUDIOMATRIX = 33,
                TUNECHANNEL = 34,
                TUNEFREQUENCY = 35,
                CONFIG = 36,
                MEMCHANNEL = 37,
                MEMGROUP = 38,
                DISPLAY = 39,
                LOCK = 40,
                DETECTOR = 41,
                OUTPUT = 42,
                MESSAGE = 43,
                NRSYSTEM = 44,
                SCAN = 45,
                SQUELCH = 46,
                TEMP = 47,
                RXCONFIG = 48,
                RXPWR = 49,
                COM_LEVEL = 50,
                LINE_LEVEL = 51,
                HPCONFIG = 52,
                SIG_INVERSION = 53,
                LINE_MODE = 54,
                AES3_LEVEL = 55,
                CAL_TONE = 56,
                PRESET = 57,
                INTERDATA = 252,
                DEBUG = 253
            }

            public enum DBG_SUB_CMD : int
            {
                ID = 0,
                SERIAL = 1,
                CONFIG = 2,
                PLL = 3,
                RF_FILTER_FREQ = 4,
                RF_FILTER_MEM = 5,
                RF_FILTER_CTRL = 6,
                RSSI_MEM = 7,
                RSSI_CAL = 8,
                DEV_MEM = 9,
                DEV_CAL = 10,
                NR_ENABLED = 11,
                RSSI_DBUV = 12,
                CODEC_GAIN_MEM = 13,
                CODEC_GAIN_CTRL = 14,
                HW_PORTS = 16,
                DSP_CMD = 17,
                ADC = 18,
                READ_RSSI_ADC = 19,
                SWITCH_TO_DD_PROTOCOL = 20,
                TICK = 21,
                COPY_AREA_HEADER = 22,
                DIVERSITY_CTRL = 23,
                CAL_ADC_VBAT = 34,
                ANTENNA_SUGGESTION_DATA = 35,
                RESET_ERRORS = 36
            }

            public enum NR_SUB_CMD : int
            {
                ENUM = 0,
                PARAM = 1,
                SELECT = 2
            }

            public enum PRS_SUB_CMD : int
            {
                SAVE = 0,
                LOAD = 1,
                DATA = 2
            }

            public enum RespCode : int
            {
                OK = 0,
                NET_ERROR = 1,
                NET_BUSY = 2,
                INVALID_SIZE = 3,
                WRONG_SIZE = 4,
                INVALID_CRC = 5,
                UNKNOWN_CMD = 6,
                NOT_SUPPORTED = 7,
                INVALID_PARAM = 8,
                CLOSED = 9,
                ERROR_EXEC = 10,
                BUSY = 11,
                WRONG_MSG_SIZE = 12
            }
        }

        public class WBMsgResponseEventArgs : EventArgs
        {
            /// <summary>
            /// The four values are stored as given and are exposed read-only.
            /// </summary>
            public WBMsgResponseEventArgs(byte ad, WBMsg.CMD cmd, byte subCmd, WBMsg.RespCode code)
            {
                _ad = ad;
                _cmd = cmd;
                _subCmd = subCmd;
                _code = code;
            }

            public byte Address { get { return _ad; } }
            public WBMsg.CMD Command { get { return _cmd; } }
            public byte SubCommand { get { return _subCmd; } }
            public WBMsg.RespCode ErrorCode { get { return _code; } }

            byte _ad;
            WBMsg.CMD _cmd;
            byte _subCmd;
            WBMsg.RespCode _code;


        }
    }
}
