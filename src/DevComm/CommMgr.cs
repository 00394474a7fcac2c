/*
 * Drives one request/response link to a device over either a serial COM port or a USB device
 * reached through P/Invoke into SiUSBXp.dll. SendMsg either writes a message at once or queues it.
 * Send arms a response timer and marks the link Busy, so only one message is in flight at a time.
 * A read loop per port kind decodes incoming bytes with the selected protocol, raises RxMsg, stops
 * the timer and calls ContinueSend to dequeue the next message; the timer's Elapsed handler
 * instead returns the link to Idle and raises Timeout. Status, queue, last sent message and retry
 * count are shared by the caller, the read thread and the timer thread, guarded by lock(this).
 * Open must precede SendMsg, and Close empties the queue and detaches the message event handlers.
 */
using System;
using System.Text;
using System.Threading;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Timers;
using System.IO.Ports;

namespace Norberio.DevComm
{
    /// <summary>
    /// Signature of the Timeout, RxMsg and TxMsg events; the MsgEventArgs carries the message that
    /// was sent, received or left unanswered.
    /// </summary>
    public delegate void WBMsgEventHandler(object sender, MsgEventArgs e);
    public delegate void WBMsgResponseEventHandler(object sender, WBMsgResponseEventArgs e);

    /// <summary>
    /// One instance owns one link at a time; _commPort records the kind opened last and steers
    /// Close, Flush, Send and IsOpen.
    /// </summary>
    public class CommMgr
    {
        /// <summary>
        /// P/Invoke declarations and status codes for SiUSBXp.dll. Every function returns an int
        /// status compared against SI_SUCCESS (0), the device handle travels as a UInt32, and
        /// buffers are passed as ref to their first byte so the marshaller hands the native side a
        /// pointer into the managed array.
        /// </summary>
        private class SLUSBXpressDLL
        {
            /// <summary>
            /// Only SI_SUCCESS is tested in this class; any other return value is handled as a
            /// failure.
            /// </summary>
            public const int SI_SUCCESS = 0x00;
            public const int SI_DEVICE_NOT_FOUND = 0xFF;
            public const int SI_INVALID_HANDLE = 0x01;
            public const int SI_READ_ERROR = 0x02;
            public const int SI_RX_QUEUE_NOT_READY = 0x03;
            public const int SI_WRITE_ERROR = 0x04;
            public const int SI_RESET_ERROR = 0x05;
            public const int SI_INVALID_PARAMETER = 0x06;
            public const int SI_INVALID_REQUEST_LENGTH = 0x07;
            public const int SI_DEVICE_IO_FAILED = 0x08;
            public const int SI_INVALID_BAUDRATE = 0x09;
            public const int SI_FUNCTION_NOT_SUPPORTED = 0x0A;
            public const int SI_GLOBAL_DATA_ERROR = 0x0B;
            public const int SI_SYSTEM_ERROR_CODE = 0x0C;
            public const int SI_READ_TIMED_OUT = 0x0D;
            public const int SI_WRITE_TIMED_OUT = 0x0E;
            public const int SI_IO_PENDING = 0x0F;

	        // SI_GetProductString() function flags
	        public const int SI_RETURN_SERIAL_NUMBER = 0x00;
            public const int SI_RETURN_DESCRIPTION = 0x01;
            public const int SI_RETURN_LINK_NAME = 0x02;
            public const int SI_RETURN_VID = 0x03;
            public const int SI_RETURN_PID = 0x04;


	        // Values of queue status which the driver can return
	        public const int SI_RX_NO_OVERRUN = 0x00;
            /// <summary>
            /// Several flag sets reuse the same numbers, so a value such as 0 or 2 has to be read
            /// in the context of the call that returned it.
            /// </summary>
            public const int SI_RX_EMPTY = 0x00;
            public const int SI_RX_OVERRUN = 0x01;
            public const int SI_RX_READY = 0x02;

	        // Buffer sizes
	        public const int SI_MAX_DEVICE_STRLEN = 256;
            /// <summary>
            /// Per-transfer limits of 4096 bytes; the USB read loop uses a 64-byte buffer, well
            /// inside them.
            /// </summary>
            public const int SI_MAX_READ_SIZE = 1024 * 4;
            public const int SI_MAX_WRITE_SIZE = 1024 * 4;

	        // DTR and RTS control modes.
	        public const int SI_HELD_INACTIVE = 0x00;
            public const int SI_HELD_ACTIVE = 0x01;
            public const int SI_FIRMWARE_CONTROLLED = 0x02;
            public const int SI_RECEIVE_FLOW_CONTROL = 0x02;
            public const int SI_TRANSMIT_ACTIVE_SIGNAL = 0x03;

	        // SI_GetModemStatus() masks
	        public const int SI_STATUS_INPUT = 0x00;
            public const int SI_HANDSHAKE_LINE = 0x01;

	        // GPIO defines
	        public const int SI_GPIO_0 = 0x01;
            public const int SI_GPIO_1 = 0x02;
            public const int SI_GPIO_2 = 0x04;
            public const int SI_GPIO_3 = 0x08;

	        // Version Numbers
	        public const int SI_CP2101_VERSION = 0x01;
            public const int SI_CP2102_VERSION = 0x02;
            public const int SI_CP2103_VERSION = 0x03;

            
	        // Get the Number of Device Connected
	        [DllImport("SiUSBXp.dll", EntryPoint="SI_GetNumDevices")]
	        public static extern int SI_GetNumDevices(ref Int32 lpdwNumDevices);

	        /// <summary>
	        /// Copies the string selected by dwFlags for device number dwDeviceNum into the
	        /// caller's StringBuilder; FindSiUSBDevices creates that builder with
	        /// SI_MAX_DEVICE_STRLEN capacity.
	        /// </summary>
	        [DllImport("SiUSBXp.dll", EntryPoint="SI_GetProductString")]
	        public static extern int SI_GetProductString(
		        Int32   dwDeviceNum,	/* DWORD dwDeviceNum */
		        StringBuilder lpvDeviceString,		/* LPVOID lpvDeviceString */
		        Int32   dwFlags			/* DWORD dwFlags */

		        );
            
            
	        // Device Specific Functions
	        [DllImport("SiUSBXp.dll", EntryPoint="SI_Open")]
	        public static extern int SI_Open(
		        Int32 dwDevice,			/* DWORD dwDevice */
		        ref UInt32 cyHandle		/* HANDLE *cyHandle */
		        );

	        [DllImport("SiUSBXp.dll", EntryPoint="SI_Close")]
	        public static extern int SI_Close(
		        UInt32 cyHandle			/* HANDLE cyHandle */
		        );

	        /// <summary>
	        /// Reads up to dwBytesToRead bytes into the array starting at lpBuffer and reports the
	        /// count in lpdwBytesReturned; every caller here passes 0 for lpOverlapped.
	        /// </summary>
	        [DllImport("SiUSBXp.dll", EntryPoint="SI_Read")]
	        public static extern int SI_Read(
		        UInt32 cyHandle,			/* HANDLE cyHandle */
                ref byte lpBuffer,			/* LPVOID lpBuffer */
		        Int32 dwBytesToRead,		/* DWORD dwBytesToRead */
		        ref Int32 lpdwBytesReturned,	/* LPDWORD lpdwBytesReturned */
		        Int32 lpOverlapped				/* LPOVERLAPPED lpOverlapped */
		        );

	        /// <summary>
	        /// Writes dwBytesToWrite bytes from the array starting at lpBuffer and reports how many
	        /// went out in lpdwBytesWritten.
	        /// </summary>
	        [DllImport("SiUSBXp.dll", EntryPoint="SI_Write")]
	        public static extern int SI_Write(
		        UInt32 cyHandle,		    /* HANDLE cyHandle */
                ref byte lpBuffer,		/* LPVOID lpBuffer */
		        Int32 dwBytesToWrite,	/* DWORD dwBytesToWrite */
		        ref Int32 lpdwBytesWritten,	/* LPDWORD lpdwBytesWritten */
		        Int32 lpOverlapped			/* LPOVERLAPPED lpOverlapped */
		        );

	        /// <summary>
	        /// A nonzero byte selects each side to discard; every call in this class passes 1 for
	        /// both, dropping transmit and receive data together.
	        /// </summary>
	        [DllImport("SiUSBXp.dll", EntryPoint="SI_FlushBuffers")]
	        public static extern int SI_FlushBuffers(
		        UInt32 cyHandle,		    /* HANDLE cyHandle */
		        byte FlushTransmit,		/* BYTE FlushTransmit */
		        byte FlushReceive		/* BYTE FlushReceive */
		        );

	        /// <summary>
	        /// Takes no handle, so the timeouts are not tied to one device; Open sets both to 10000
	        /// ms.
	        /// </summary>
	        [DllImport("SiUSBXp.dll", EntryPoint="SI_SetTimeouts")]
	        public static extern int SI_SetTimeouts(
		        Int32 dwReadTimeout,		/* DWORD dwReadTimeout */
		        Int32 dwWriteTimeout		/* DWORD dwWriteTimeout */
		        );

	        [DllImport("SiUSBXp.dll", EntryPoint="SI_GetTimeouts")]
	        public static extern int SI_GetTimeouts(
		        ref int dwReadTimeout,	/* LPDWORD lpdwReadTimeout */
		        ref int dwWriteTimeout	/* LPDWORD lpdwWriteTimeout */
		        );

	        /// <summary>
	        /// Reports how many bytes are waiting plus a queue status word; the USB read loop reads
	        /// only when the count is nonzero.
	        /// </summary>
	        [DllImport("SiUSBXp.dll", EntryPoint="SI_CheckRXQueue")]
	        public static extern int SI_CheckRXQueue(
		        UInt32 cyHandle,			/* HANDLE cyHandle */
		        ref UInt32 lpdwNumBytesInQueue,	/* LPOWRD lpdwNumBytesInQueue */
		        ref UInt32 lpdwQueueStatus		/* LPOWRD lpdwOverflow */
		        );

            /// <summary>
            /// Each returns a version as two 32-bit words, each packing two 16-bit parts, which the
            /// constructor unpacks into four numbers.
            /// </summary>
            [DllImport("SiUSBXp.dll", EntryPoint = "SI_GetDLLVersion")]
            public static extern int SI_GetDLLVersion(
                    ref UInt32 dwHigh,			/* LPDWORD lpdwHigh */
                    ref UInt32 dwLow			/* LPDWORD lpdwLow */
                );

            [DllImport("SiUSBXp.dll", EntryPoint = "SI_GetDriverVersion")]
            public static extern int SI_GetDriverVersion(
                    ref UInt32 dwHigh,			/* LPDWORD lpdwHigh */
                    ref UInt32 dwLow			/* LPDWORD lpdwLow */
                );
        }

        /// <summary>
        /// Serial is 0, so a new instance reports Serial until Open succeeds with USB.
        /// </summary>
        public enum CommPort : int
        {
            Serial = 0,
            USB
        };

        /// <summary>
        /// Chooses how both read loops turn received bytes into Msg objects; NETV2 is value 0 and
        /// therefore the default.
        /// </summary>
        public enum Protocol : int
        {
            NETV2 = 0,
            UPK300
        }

        /// <summary>
        /// Idle means a new message may be written at once; Busy means one awaits its reply or
        /// timeout and new messages are queued.
        /// </summary>
        private enum Status : int
        {
            Idle = 0,
            Busy
        }

        // Events
        public event EventHandler Opened = null;
        public event EventHandler Closed = null;
        /// <summary>
        /// These events are raised synchronously on the thread that reaches them: Timeout on the
        /// timer's thread, RxMsg on a read thread, TxMsg on whichever thread calls Send.
        /// </summary>
        public event WBMsgEventHandler Timeout = null;
        public event WBMsgEventHandler RxMsg = null;
        public event WBMsgEventHandler TxMsg = null;

        // class private members
        private const int MAX_SEND_TRIES = 3;
        private const int SUSPEND_READ_THREAD_MS = 5;   // read thread suspended 5 ms, let send thread do his job

        /// <summary>
        /// FIFO of messages waiting while the link is Busy; ContinueSend drains it one at a time,
        /// and Open, Close and Flush empty it.
        /// </summary>
        private MsgQueue _msgQueue;
        /// <summary>
        /// The message awaiting a reply; ResendLastMsg writes it again and Timeout handlers receive
        /// it. Close and Flush set it to null.
        /// </summary>
        private Msg _lastSentMsg;
        private CommPort _commPort;
        /// <summary>
        /// Number appended to "COM" to form the serial port name, e.g. 3 gives COM3.
        /// </summary>
        private short _comIdx;
        /// <summary>
        /// Device number passed to SI_Open; position i in the array from FindSiUSBDevices is device
        /// number i.
        /// </summary>
        private int _siUsbDevIndex;
        private Protocol _protocol;
        /// <summary>
        /// Each CommMgr keeps its own USB handle. A value of 0 means closed, as IsOpen shows.
        /// </summary>
        private UInt32 _hSiUSBDevice;
        private Status _status;
        /// <summary>
        /// Both read threads loop forever and end only through Abort in Close. The serial thread
        /// stays a foreground thread and keeps the process alive while it runs; the USB thread is
        /// marked background.
        /// </summary>
        private Thread readSerialThread;
        private Thread readSiUSBThread;
        /// <summary>
        /// Writes of _lastSentMsg so far, starting at 1 for a fresh message. With _sendMaxTries at
        /// 3, ResendLastMsg allows tries 2 and 3 and then returns false, so one message is written
        /// at most three times.
        /// </summary>
        private int _sendTry;
        private int _sendMaxTries;
        /// <summary>
        /// Its Elapsed handler runs on a thread-pool thread, which is why that handler and the
        /// status changes take lock(this).
        /// </summary>
        private System.Timers.Timer _timer = null;
        private SerialPort _serial = null;
        /// <summary>
        /// Set true by each successful Send and false by a timeout; the USB read loop uses it to
        /// decide whether a reply advances the queue.
        /// </summary>
        private bool _continueSend = false;

        /// <summary>
        /// Static, so every constructor call overwrites them for all instances; they stay null if
        /// the library cannot be loaded.
        /// </summary>
        private static String _strSilabsDllVer;
        private static String _strSilabsDriverVer;

        // Constructor and destructor
        public CommMgr()
        {
            _msgQueue = new MsgQueue();
            _hSiUSBDevice = 0;
            _timer = new System.Timers.Timer();
            // Default response window of 2000 ms; RespTimeout changes it.
            _timer.Interval = 2000;
            _timer.Elapsed += new System.Timers.ElapsedEventHandler(OnTimer_Tick);
            _sendMaxTries = MAX_SEND_TRIES;

            // Each word holds two 16-bit parts: for dwHigh 0x00030002 and dwLow 0x00040005 the
            // string becomes v3.2.4.5.
            UInt32 dwHigh = 0;
            UInt32 dwLow = 0;
            // If SiUSBXp.dll cannot be loaded the call throws and the catch leaves the version
            // string as it was, so construction still succeeds for serial-only use.
            try
            {
                SLUSBXpressDLL.SI_GetDLLVersion(ref dwHigh, ref dwLow);
                _strSilabsDllVer = String.Format("v{0}.{1}.{2}.{3}", dwHigh >> 16, dwHigh & 0xFFFF, dwLow >> 16, dwLow & 0xFFFF);
            }
            catch { }

            try
            {
                SLUSBXpressDLL.SI_GetDriverVersion(ref dwHigh, ref dwLow);
                _strSilabsDriverVer = String.Format("v{0}.{1}.{2}.{3}", dwHigh >> 16, dwHigh & 0xFFFF, dwLow >> 16, dwLow & 0xFFFF);
            }
            catch { }
        }


        /************************ public methods ***************************/
        /*
         * Function: Open
         * 
         * Puporse: Opens a communication port (serial or USB). The serial port is opened with
         *          115200 Baud, 8 Bit, 1 Stopbit none Parity and none Handshaking settings.
         *          Pay attention the comm port must be free to get exclusive access.
         * 
         * Receives: CommPort commPort (serial or USB)
         * 
         * Returns: true if the port was opened, otherwise an exception is thrown
         */
        public bool Open(CommPort commPort)
        {
            // res stays false unless a branch fully succeeds; every failure, an unknown commPort
            // value included, ends in the single exception below.
            bool res = false;
            switch (commPort)
            {
            case CommPort.Serial:
                // The SerialPort object is kept across opens; only its settings are applied again.
                if( _serial == null )
                {
                    _serial = new SerialPort();
                }
                // open serial communication		
                _serial.PortName = "COM" + _comIdx.ToString();
                _serial.BaudRate = 115200;
                _serial.Parity = Parity.None;
                _serial.DataBits = 8;
                _serial.StopBits = StopBits.One;
                _serial.DtrEnable = true;
                _serial.Handshake = Handshake.None;
                _serial.ReadTimeout = 5000; // 5000 ms
                try
                {
                    _serial.Open();
                    // Bytes buffered before this session are dropped so they are not decoded as a
                    // reply to a new message.
                    _serial.DiscardInBuffer();
                    _serial.DiscardOutBuffer();
                    // The loop reads _serial directly, so it is started only after the port
                    // opened.
                    readSerialThread = new Thread(SerialReadThread);
                    readSerialThread.Start();
                    res = true;
                }
                catch
                {
                    // Ignore, an exception is thrown below
                }
                break;
            case CommPort.USB:
                // SI_Open writes the new handle into _hSiUSBDevice; that nonzero handle is what
                // makes IsOpen true.
                int ret = SLUSBXpressDLL.SI_Open(_siUsbDevIndex, ref _hSiUSBDevice);
                if (ret == SLUSBXpressDLL.SI_SUCCESS)
                {
                    SLUSBXpressDLL.SI_SetTimeouts(10000, 10000);   // 10 s
                    readSiUSBThread = new Thread(SiUSBReadThread);
                    readSiUSBThread.IsBackground = true;
                    readSiUSBThread.Start();
                    res = true;
                }
                else
                {
                    // Reset so IsOpen reports false after a failed open.
                    _hSiUSBDevice = 0;
                }
                break;
            };

            if (!res)
                throw new System.Exception("Can't open selected port.");

            // Set only after success, so a failed Open leaves the previous port kind and status in
            // place.
            _commPort = commPort;
            _status = Status.Idle;
            // Messages queued before this open are discarded.
            _msgQueue.Flush();
            OnOpened();
            return res;
        }

        public void Close()
        {
            // With no port open nothing happens, so a second Close does nothing.
            if (IsOpen)
            {
                _msgQueue.Flush();
                _lastSentMsg = null;
                // Branches on the port kind recorded by the last successful Open.
                switch (_commPort)
                {
                case CommPort.Serial:
                    try
                    {
                        if (readSerialThread != null)
                        {
                            try
                            {
                                // Abort raises ThreadAbortException in the read loop; its handler
                                // only logs, and the runtime raises the exception again at the end
                                // of that catch, which ends the loop.
                                readSerialThread.Abort();
                            }
                            catch
                            {
                            }
                        }
                        _serial.DiscardOutBuffer();
                        _serial.Close();
                    }
                    catch
                    {

                    }
                    finally
                    {
                        // Runs even when closing the port throws, so the thread reference is
                        // dropped and Closed is raised in every case.
                        readSerialThread = null;
                        _msgQueue.Flush();
                        OnClosed();
                    }
                    break;
                case CommPort.USB:
                    try
                    {
                        if (readSiUSBThread != null)
                        {
                            // Join waits until the loop has returned from its abort handler, so no
                            // SI_Read is running on the handle when it is closed.
                            if (readSiUSBThread.IsAlive)
                            {
                                readSiUSBThread.Abort();
                                readSiUSBThread.Join();
                            }
                            readSiUSBThread = null;
                        }
                    }
                    catch (System.Exception e)
                    {
                        throw e;
                    }
                    // Pending data in both directions is discarded; the flush status is
                    // overwritten without being checked.
                    int status = SLUSBXpressDLL.SI_FlushBuffers(_hSiUSBDevice, 1, 1);
                    status = SLUSBXpressDLL.SI_Close(_hSiUSBDevice);
                    // The handle is cleared only when SI_Close succeeds; otherwise IsOpen stays
                    // true although Closed is still raised.
                    if (status == SLUSBXpressDLL.SI_SUCCESS)
                    {
                        _hSiUSBDevice = 0;
                    }
                    OnClosed();
                    break;
                }
            }
        }

        /// <summary>
        /// Drops queued messages and the pending message and discards both driver buffers of the
        /// current port. Status and timer are left alone, so a Busy link stays Busy until a reply
        /// or the timeout arrives.
        /// </summary>
        public void Flush()
        {
            _msgQueue.Flush();
            _lastSentMsg = null;
            switch (_commPort)
            {
            case CommPort.Serial:
                _serial.DiscardOutBuffer();
                _serial.DiscardInBuffer();
                break;
            case CommPort.USB:
                SLUSBXpressDLL.SI_FlushBuffers(_hSiUSBDevice, 1, 1);
                break;
            }
        }

        /// <summary>
        /// Entry point for callers; when no port is open the message is dropped without notice.
        /// </summary>
        public void SendMsg(Msg msg)
        {
            if (IsOpen)
            {
                // Same monitor as the read threads and the timer handler, so testing the status
                // and then sending or enqueuing happen as one step.
                lock (this)
                {
                    if (_status == Status.Idle)
                    {
                        // Example: the queue holds A and the caller sends B; A is written now and
                        // B goes behind any remaining entries.
                        if (_msgQueue.Count > 0)
                        {
                            // Still have some message in the queue. Send the first queued message and
                            // append another messages to the end of the queue.
                            ContinueSend();
                            _msgQueue.Put(msg);
                        }
                        else
                        {
                            // Send this messages
                            _sendTry = 1;
                            // An exception from Send reaches the caller with the link still Idle,
                            // because Busy is set only after a good write.
                            Send(msg);
                        }
                    }
                    else
                    {
                        // Waits until a received reply calls ContinueSend, or until a later
                        // SendMsg finds the link Idle.
                        _msgQueue.Put(msg);
                    }
                }
            }
        }


        /*
         * Function: Send
         * 
         * Puporse: Starts the packet sending, sets the status to BUSY, opens transmission timeout window
         * 
         * Receives: Msg msg
         * 
         * Returns: void
         */
        private void Send(Msg msg)
        {
            // open a response window
            StartTimer();
            // The timer starts before the write so the response window covers the write too; each
            // failure path stops it again before throwing.
            switch (_commPort)
            {
            case CommPort.Serial:
                // send the packet; a failed write closes the response window before it throws
                try
                {
                    // Writes msg.Size bytes, whereas the USB branch writes the whole msg.Data
                    // array.
                    _serial.Write(msg.Data, 0, msg.Size);
                }
                catch
                {
                    StopTimer();
                    throw;
                }
                Trace.WriteLine("TX (ser): " + msg.ToString());
                break;
            case CommPort.USB:
                int tx_size = 0;
                // ref msg.Data[0] hands the driver a pointer to the array; an empty Data array
                // throws IndexOutOfRangeException here before the driver is called.
                int ret = SLUSBXpressDLL.SI_Write(_hSiUSBDevice, ref msg.Data[0], msg.Data.Length, ref tx_size, 0);
                Trace.WriteLine("TX (upk): " + msg.ToString());
                // A short write counts as failure, e.g. 3 of 8 bytes written.
                if ((ret != SLUSBXpressDLL.SI_SUCCESS) || (tx_size != msg.Data.Length))
                {
                    StopTimer();
                    throw new System.Exception("Can't send UPK300 packet over USB");
                }
                break;
            }
            // Busy and _continueSend are set only after a successful write, so a failed send
            // leaves the link Idle for the next SendMsg.
            _status = Status.Busy;
            _continueSend = true;

            // Set after the write, so TxMsg handlers and LastSentMsg see the message just written.
            _lastSentMsg = msg;
            OnTxMsg(msg);
        }

        /*
         * Function: ContinueSend
         * 
         * Puporse: Go to sending next packet in FIFO or back to Idle of FIFO is empty
         * 
         * Receives: void
         * 
         * Returns: void
         */
        private void ContinueSend()
        {
            // Every caller holds lock(this). Status goes to Idle first, so when the queue is empty
            // or its head cannot be sent the link is ready for the next SendMsg.
            _status = Status.Idle;
            if (_msgQueue.Count > 0)
            {
                Msg msg = null;
                try
                {
                    // A failing Get or an entry that is not a Msg leaves msg null; the link then
                    // stays Idle with the rest of the queue waiting.
                    msg = _msgQueue.Get() as Msg;
                }
                catch
                {
                }

                if (msg != null)
                {
                    _sendTry = 1;
                    Send(msg);
                }
            }
        }

        /// <summary>
        /// Both read loops call this after an exception. Returns false once _sendTry has reached
        /// _sendMaxTries, or when nothing is pending after a Close or Flush.
        /// </summary>
        public bool ResendLastMsg()
        {
            // Status drops to Idle even when no resend happens, so an exhausted retry count does
            // not leave the link Busy.
            _status = Status.Idle;
            if ((_sendTry < _sendMaxTries) && (_lastSentMsg != null))
            {
                _sendTry++;
                // Send arms the timer again; if the write throws, the exception propagates with
                // this try already counted.
                Send(_lastSentMsg);
                Trace.WriteLine(String.Format("Resend ({0}): {1}", _sendTry, _lastSentMsg.ToString()));
                return true;
            }
            return false;
        }

        /*
         * Function: OnTimer_Tick
         * 
         * Puporse: Timeout handler. Closes the timeout window and resets the status to Idle.
         * 
         * Receives: state
         * 
         * Returns: void
         */
        private void OnTimer_Tick(System.Object sender, ElapsedEventArgs e)
        {
            // The lock makes the timeout and a reply on a read thread take turns; StopTimer enters
            // the same monitor again, which Monitor allows on the owning thread.
            lock (this)
            {
                StopTimer();
                // The queue is not advanced here; queued messages wait for a later ContinueSend,
                // which SendMsg makes when it finds the queue not empty.
                _status = Status.Idle;
                OnTimeout();
            }
        }

        private void StopTimer()
        {
            lock(this)
            {
                _timer.Stop();
            }
        }

        private void StartTimer()
        {
            lock (this)
            {
                if (_timer.Interval > 0)
                {
                    _timer.Start();
                }
            }
        }

        //
        // Serial methods
        //
        private void SerialReadThread()
        {
            // One decoder instance lives for the whole thread, so any state it keeps carries from
            // one read to the next.
            byte[] buffer = new byte[256];
            NETv2Pkt netv2RxPkt = new NETv2Pkt();

            while (true)
            {
                try
                {
                    // Read is called only once BytesToRead reports data, so it returns what is
                    // present instead of waiting out ReadTimeout.
                    int toread = _serial.BytesToRead;
                    if (toread > 0)
                    {
                        // At most 256 bytes fit in buffer; the rest is read on the next pass.
                        toread = _serial.Read(buffer, 0, Math.Min(toread, buffer.Length));
                        // Trace the received message
                        string strbuf = "";
                        for (int i = 0; i < toread; i++)
                        {
                            // Hex trace, e.g. bytes 0x01 and 0xA0 give "01 A0 ".
                            strbuf += String.Format("{0:X2} ", buffer[i]);
                        }
                        Trace.WriteLine("RX (ser): " + strbuf);
                        int pktpos = 0;
                        // pktpos is advanced by Decode, or set to the end under UPK300. The loop
                        // depends on it moving forward on every pass, including passes that give
                        // null, or this loop never ends.
                        while (pktpos < toread)
                        {
                            Msg rxmsg = null;
                            switch (_protocol)
                            {
                            case Protocol.NETV2:
                                // Decode receives the valid length and a moving position, so one
                                // read can yield several messages.
                                rxmsg = netv2RxPkt.Decode(buffer, toread, ref pktpos);
                                break;
                            // Under UPK300 the whole read is one packet, as on USB.
                            case Protocol.UPK300:
                                rxmsg = new Upk300Pkt(buffer, toread);
                                pktpos = toread;
                                break;
                            }

                            if (rxmsg != null)
                            {
                                // OnRxMsg stops the response timer before ContinueSend may start
                                // the next one.
                                OnRxMsg(rxmsg);
                                // The serial path calls ContinueSend after every decoded message
                                // and ignores _continueSend, unlike the USB path. The lock keeps
                                // it from racing with SendMsg.
                                lock (this)
                                {
                                    ContinueSend();
                                }
                            }
                        }
                    }
                }
                catch (System.TimeoutException te)
                {
                    Trace.WriteLine("SerialReadThread - TimeoutException - " + te.Message);
                    // A read timeout or any other failure in the loop resends the pending message,
                    // up to the retry limit.
                    ResendLastMsg();
                }
                catch (System.Threading.ThreadAbortException te)
                {
                    // Log exception
                    Trace.WriteLine(te.Message);
                }
                catch
                {
                    Trace.WriteLine("SerialReadThread - GenericException");
                    ResendLastMsg();
                }
                // The pause also follows errors, so repeated failures do not spin the CPU.
                Thread.Sleep(SUSPEND_READ_THREAD_MS);
            }
        }

        //
        // USB methods
        //

        private void SiUSBReadThread()
        {
            // Each SI_Read result is handled as one packet; bytes beyond 64 stay queued and are
            // decoded separately on a later pass.
            byte[] rcvBuf = new byte[64];
            int rx_size = 0;
            Msg rxmsg;
            int ret;
            UInt32 rxAvail = 0;
            UInt32 queueStatus = 0;

            NETv2Pkt netv2RxPkt = new NETv2Pkt();
            while (true)
            {
                try
                {
                    // Polled every pass; SI_Read is reached only when bytes are waiting, so it
                    // does not sit out its 10 s timeout.
                    ret = SLUSBXpressDLL.SI_CheckRXQueue(_hSiUSBDevice, ref rxAvail, ref queueStatus);
                    if ((ret == SLUSBXpressDLL.SI_SUCCESS) && (rxAvail != 0))
                    {
                        // The return status is not tested; rx_size alone decides whether anything
                        // is handled.
                        SLUSBXpressDLL.SI_Read(_hSiUSBDevice, ref rcvBuf[0], rcvBuf.Length, ref rx_size, 0);
                        if (rx_size > 0)
                        {
                            string strbuffer = "";
                            for (int i = 0; i < rx_size; i++)
                            {
                                strbuffer += String.Format("{0:X2} ", rcvBuf[i]);
                            }
                            Trace.WriteLine("RX (upk): " + strbuffer);
                            rxmsg = null;
                            switch (_protocol)
                            {
                                case Protocol.NETV2:
                                    // This overload takes no position, so the whole read goes to a
                                    // single Decode call.
                                    rxmsg = netv2RxPkt.Decode(rcvBuf, rx_size);
                                    break;
                                case Protocol.UPK300:
                                    rxmsg = new Upk300Pkt(rcvBuf, rx_size);
                                    break;
                            }
                            if (rxmsg != null)
                            {
                                OnRxMsg(rxmsg);
                                // _continueSend is false after a timeout until the next send. A
                                // reply that arrives in that state only re-arms the flag and does
                                // not dequeue the next message.
                                if (_continueSend == true)
                                {
                                    lock (this)
                                    {
                                        ContinueSend();
                                    }
                                }
                                else
                                {
                                    _continueSend = true;
                                }
                            }
                        }
                    }
                }
                catch (System.Threading.ThreadAbortException)
                {
                    // Returning ends the thread; Close relies on this through Abort and Join
                    // before it closes the handle.
                    return;
                }
                catch
                {
                    // Any other exception, one thrown by an RxMsg handler included, resends the
                    // pending message.
                    ResendLastMsg();
                }
                Thread.Sleep(SUSPEND_READ_THREAD_MS);
            }
        }

        /*
         * Function: FindSiUSBDevices
         * 
         * Description: funciton returns an array of currently connected Silab USB devices
         * 
         * Parameters: none
         * 
         * Returns: string array of the USB devices serial numbers
         */
        public string[] FindSiUSBDevices()
        {
            // Returns null when the device count call fails or the library cannot be called, and
            // an empty array when no device is attached.
            int numdev = 0;
            StringBuilder serialNumber = new StringBuilder(SLUSBXpressDLL.SI_MAX_DEVICE_STRLEN);
            string[] res = null;
            try
            {
                int stat = SLUSBXpressDLL.SI_GetNumDevices(ref numdev);
                if (stat == SLUSBXpressDLL.SI_SUCCESS)
                {
                    res = new string[numdev];
                    for (int i = 0; i < numdev; i++)
                    {
                        // One StringBuilder is reused for every device.
                        stat = SLUSBXpressDLL.SI_GetProductString(i, serialNumber, SLUSBXpressDLL.SI_RETURN_SERIAL_NUMBER);
                        res[i] = serialNumber.ToString();
                    }
                }
            }
            catch
            {
            }

            return res;
        } // End of function FindSiUSBDevices

        private void OnOpened()
        {
            if (Opened != null)
                Opened(this, EventArgs.Empty);
        }

        private void OnClosed()
        {
            // Message event handlers are detached on close, so subscribers must attach them again
            // after the next Open; Opened and Closed handlers remain.
            TxMsg = null;
            RxMsg = null;
            Timeout = null;
            if (Closed != null)
                Closed(this, EventArgs.Empty);
        }

        private void OnTimeout()
        {
            // Cleared so the USB read loop does not advance the queue for a reply that arrives
            // after the timeout.
            _continueSend = false;
            if (Timeout != null)
                Timeout(this, new MsgEventArgs(_lastSentMsg));
        }
        private void OnRxMsg(Msg msg)
        {
            // A received message closes the response window before any handler runs.
            StopTimer();
            if (RxMsg != null)
            {
                RxMsg(this, new MsgEventArgs(msg));
            }
        }
        private void OnTxMsg(Msg msg)
        {
            if (TxMsg != null)
                TxMsg(this, new MsgEventArgs(msg));
        }
        // Properties

        public short ComIndex
        {
            get
            {
                return _comIdx;
            }
            set
            {
                _comIdx = value;
            }
        }
        public int SiUsbDevIndex
        {
            set
            {
                _siUsbDevIndex = value;
            }
            get
            {
                return _siUsbDevIndex;
            }
        }

        public CommPort Port
        {
            get { return _commPort; }
        }


        public Protocol CommProtocol
        {
            get
            {
                return _protocol;
            }
            set
            {
                _protocol = value;
            }
        }
        /*
         * Function: IsOpen
         * 
         * Puporse: Is the port open or not
         * 
         * Returns: Is Open flag
         */
        public bool IsOpen
        {
            get
            {
                bool open = false;
                // Follows _commPort, so after a USB session the serial port's state is not
                // consulted, and the reverse.
                switch (_commPort)
                {

                case CommPort.Serial:
                    if (_serial != null)
                    {
                        open = _serial.IsOpen;
                    }
                    break;
                case CommPort.USB:
                    // USB counts as open when the handle is nonzero.
                    open = _hSiUSBDevice != 0;
                    break;
                default:
                    break;
                }

                return open;
            }
        } // End of property IsOpen


        /// <summary>
        /// Response window in milliseconds, stored directly in the timer's Interval; the default is
        /// 2000.
        /// </summary>
        public int RespTimeout
        {
            set
            {
                _timer.Interval = value;
            }
            get
            {
                return (int)_timer.Interval;
            }
        }

        public Msg LastSentMsg
        {
            get
            {
                return _lastSentMsg;
            }
        }

        public string[] AvailableCOMPorts
        {
            get
            {
                // Lists names such as COM3; ComIndex takes only the number.
                return SerialPort.GetPortNames();
            }
        }

        /// <summary>
        /// Shared by all instances and set by the most recent constructor.
        /// </summary>
        public string SilabsDllVer
        {
            get
            {
                return _strSilabsDllVer;
            }
        }

        public string SilabsDriverVer
        {
            get
            {
                return _strSilabsDriverVer;
            }
        }

        /// <summary>
        /// Total writes allowed per message including the first; a value of 1 turns off resends,
        /// since ResendLastMsg needs _sendTry below it.
        /// </summary>
        public int SendMaxTries
        {
            get { return _sendMaxTries; }
            set { _sendMaxTries = value; }
        }
    }
}
