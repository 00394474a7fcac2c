/*
 * Opens the port named on the command line, then turns each line of standard input into a WB
 * message, frames it for the chosen protocol and sends it. Send blocks on one event until OnRx
 * sees a reply or OnTimeout stops resending, so at most one message is in flight at a time. The
 * handlers print the traffic and release that wait.
 */
using System;
using System.Linq;
using System.Threading;
using Norberio.DevComm;

namespace Norberio.DevComm.Example
{
    /// <summary>
    /// Talks to a WB device through CommMgr:
    ///   mono Example.exe serial|usb comIndex|devIndex [netv2|upk300]
    /// then sends one command a line read from standard input: dest CMD [payload bytes in hex].
    /// </summary>
    class Program
    {
        static CommMgr _mgr = new CommMgr();
        /// <summary>
        /// Send resets this event, and OnRx sets it, as does OnTimeout once resending stops; being
        /// auto-reset, each Set releases one wait.
        /// </summary>
        static AutoResetEvent _settled = new AutoResetEvent(false);

        static int Main(string[] args)
        {
            CommMgr.CommPort port;
            short index;
            // The port name is parsed without regard to case, and a third argument must be exactly
            // netv2 or upk300. Bad usage exits with 2, a failed Open with 1, and end of input with
            // 0.
            if (args.Length < 2 || !Enum.TryParse(args[0], true, out port) || !short.TryParse(args[1], out index) ||
                (args.Length > 2 && args[2] != "netv2" && args[2] != "upk300"))
            {
                Console.Error.WriteLine("usage: Example.exe serial <comIndex> | usb <devIndex> [netv2|upk300]");
                return 2;
            }

            Console.WriteLine("COM ports: " + String.Join(" ", _mgr.AvailableCOMPorts));
            // A null device list prints as an empty one.
            Console.WriteLine("USB devices: " + String.Join(" ", _mgr.FindSiUSBDevices() ?? new string[0]));
            Console.WriteLine("USBXpress DLL {0}, driver {1}", _mgr.SilabsDllVer, _mgr.SilabsDriverVer);

            _mgr.CommProtocol = (args.Length > 2 && args[2] == "upk300") ? CommMgr.Protocol.UPK300 : CommMgr.Protocol.NETV2;
            if (port == CommMgr.CommPort.Serial)
                _mgr.ComIndex = index;
            else
                _mgr.SiUsbDevIndex = index;
            _mgr.RespTimeout = 500;
            try
            {
                _mgr.Open(port);
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e.Message);
                return 1;
            }

            // The handlers must be attached before the first Send, whose wait only OnRx or
            // OnTimeout can end.
            _mgr.TxMsg += OnTx;
            _mgr.RxMsg += OnRx;
            _mgr.Timeout += OnTimeout;

            // The ID reply is not an IR packet, so Upk300Pkt.Decode gives null for it and OnRx
            // prints it raw.
            if (_mgr.CommProtocol == CommMgr.Protocol.UPK300)
                Send(Upk300Pkt.Create((byte)Upk300Pkt.CMD.ID, null));

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                string[] words = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                byte dest;
                WBMsg.CMD cmd;
                byte[] payload;
                if (words.Length == 0)
                    continue;
                // The checks run left to right, and ParseHex runs only after dest and command have
                // parsed. For example, 1 echo 0A FF gives dest 1, ECHO and payload 0A FF, while
                // 300 echo fails because dest must fit a byte.
                if (words.Length < 2 || !byte.TryParse(words[0], out dest) || !Enum.TryParse(words[1], true, out cmd) ||
                    (payload = ParseHex(words.Skip(2).ToArray())) == null)
                {
                    Console.WriteLine("can't read '{0}': give <dest> <CMD name> [payload bytes in hex...]", line);
                    continue;
                }

                WBMsg msg = WBMsg.Create(cmd, dest, payload.Length > 0 ? payload : null);
                if (_mgr.CommProtocol == CommMgr.Protocol.UPK300)
                    Send(Upk300Pkt.Encode(msg));
                else
                    Send(NETv2Pkt.Encode(msg));
            }

            _mgr.Close();
            return 0;
        }

        // Sends the packet and waits until it is answered or given up.
        static void Send(Msg pkt)
        {
            // Reset comes first so that a Set left over from a late reply cannot end this wait at
            // once. WaitOne has no limit.
            _settled.Reset();
            _mgr.SendMsg(pkt);
            _settled.WaitOne();
        }

        static byte[] ParseHex(string[] words)
        {
            byte[] bytes = new byte[words.Length];
            for (int i = 0; i < words.Length; i++)
            {
                // Words are read as hex with no 0x prefix: ff gives 255, but 1FF or 0x10 makes the
                // whole line fail. No words give an empty array, not null.
                if (!byte.TryParse(words[i], System.Globalization.NumberStyles.HexNumber, null, out bytes[i]))
                    return null;
            }
            return bytes;
        }

        static void OnTx(object sender, MsgEventArgs e)
        {
            Console.WriteLine("TX: " + e.Message.ToString());
        }

        static void OnRx(object sender, MsgEventArgs e)
        {
            WBMsg msg = e.Message as WBMsg;
            // Under UPK300 the raw packet is decoded here instead of cast. A null result prints
            // the bytes as they came, and payload text such as 0A-FF prints as 0A FF.
            if (_mgr.CommProtocol == CommMgr.Protocol.UPK300)
                msg = Upk300Pkt.Decode(e.Message.Data, e.Message.Size);

            if (msg == null)
                Console.WriteLine("RX: " + e.Message.ToString());
            else
                Console.WriteLine("RX: source {0} dest {1} token {2} {3} {4} payload {5}", msg.Header.Source, msg.Header.Dest,
                    msg.Header.Token, msg.Command, msg.ResponseCode, BitConverter.ToString(msg.Payload).Replace('-', ' '));
            _settled.Set();
        }

        static void OnTimeout(object sender, MsgEventArgs e)
        {
            Console.WriteLine("timeout: " + e.Message.ToString());
            // ResendLastMsg returns false once SendMaxTries sends have gone out, and only then is
            // Send released. A true result leaves the wait to the next reply or timeout.
            if (!_mgr.ResendLastMsg())
            {
                Console.WriteLine("no answer, given up");
                _settled.Set();
            }
        }
    }
}
