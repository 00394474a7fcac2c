/*
 * Msg is the base for byte-level messages and packets: it keeps the raw bytes in _data and reports
 * their count through Size, which subclasses override when only part of the buffer is in use;
 * MsgEventArgs hands one such message to event handlers.
 */
using System;

namespace Norberio
{
    namespace DevComm
    {
        public class MsgEventArgs : EventArgs
        {
            public MsgEventArgs(Msg msg) { _msg = msg; }

            public Msg Message
            {
                get { return _msg; }
            }

            private Msg _msg;
        }

        public abstract class Msg
        {
            protected byte[] _data;

            public Msg() { }

            public Msg(byte[] data, int size)
            {
                _data = new Byte[size];

                for (int i = 0; i < size; i++)
                    _data[i] = data[i];
            }

            public String ToString()
            {
                String txt = "";

                if (_data != null)
                {
                    // Only Size bytes are printed, not the whole buffer, so bytes 0x0A 0xFF give
                    // "0A FF " with a trailing space.
                    for (int i = 0; i < Size; i++)
                        txt += String.Format("{0:X2} ", _data[i]);
                }
                return txt;
            }


            public byte[] Data { get { return _data; } }
            public virtual byte Size { get { return (byte)_data.Length; } }
        }

    }
}
