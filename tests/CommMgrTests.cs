/*
 * Drives CommMgr against a serial device process and a USB device found in the test environment.
 * Helpers start and stop the serial process and wrap one send-and-wait on RxMsg. Each test opens a
 * manager, hooks its events, calls SendMsg, ResendLastMsg or Flush, and closes the manager in
 * finally. Together the tests pin down the open and close events, one message in flight with a
 * queue behind it, retries and timeouts, and the UPK300 path.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Norberio.DevComm;
using Xunit;

namespace Norberio.DevComm.Tests
{
    // Runs CommMgr against the stand-ins of stubs/ (make test loads them): the device answers
    // address 1 only.
    public class CommMgrTests
    {
        /// <summary>
        /// Milliseconds that every wait in these tests allows before failing.
        /// </summary>
        const int Wait = 10000;

        // Starts stubs/serialdev for COM<index> in the working directory, where CommMgr opens it.
        static Process StartSerialDevice(short index)
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            // The search climbs from the build directory toward the root until it finds a
            // directory holding stubs/serialdev.
            while (!File.Exists(Path.Combine(dir, "stubs", "serialdev")))
                dir = Path.GetDirectoryName(dir.TrimEnd('/'));
            Process device = Process.Start(Path.Combine(dir, "stubs", "serialdev"), "COM" + index);
            // Polls up to 100 times at 100 ms each, about 10 s, for the COM<index> file to appear;
            // the process is returned either way.
            for (int i = 0; i < 100 && !File.Exists("COM" + index); i++)
                Thread.Sleep(100);
            return device;
        }

        static void StopSerialDevice(Process device, short index)
        {
            device.Kill();
            device.WaitForExit();
            // Deleting the file keeps a later poll from finding a stale file before the new
            // process is ready.
            File.Delete("COM" + index);
        }

        // Sends msg and waits for the reply that RxMsg hands on.
        static Msg Exchange(CommMgr mgr, Msg msg)
        {
            Msg reply = null;
            var received = new AutoResetEvent(false);
            WBMsgEventHandler onRx = (s, e) => { reply = e.Message; received.Set(); };
            // Subscribing before SendMsg means a reply that arrives before SendMsg returns is
            // still caught.
            mgr.RxMsg += onRx;
            mgr.SendMsg(msg);
            Assert.True(received.WaitOne(Wait), "no reply");
            mgr.RxMsg -= onRx;
            return reply;
        }

        static void AssertEcho(WBMsg request, WBMsg reply)
        {
            // The device answers as address 1 to address 0 with the request's token, command and
            // payload and an OK code.
            Assert.Equal(1, reply.Header.Source);
            Assert.Equal(0, reply.Header.Dest);
            Assert.Equal(request.Header.Token, reply.Header.Token);
            Assert.Equal(request.Command, reply.Command);
            Assert.Equal(request.Payload, reply.Payload);
            Assert.Equal(WBMsg.RespCode.OK, reply.ResponseCode);
        }

        [Fact]
        public void Serial_OpensExchangesAndCloses()
        {
            Process device = StartSerialDevice(7);
            CommMgr mgr = new CommMgr { ComIndex = 7 };
            bool opened = false, closed = false;
            Msg sent = null;
            // Opened is hooked before Open because the assertion right after Open expects it to
            // have been raised already.
            mgr.Opened += (s, e) => opened = true;
            mgr.Closed += (s, e) => closed = true;
            try
            {
                Assert.True(mgr.Open(CommMgr.CommPort.Serial));
                mgr.TxMsg += (s, e) => sent = e.Message;
                Assert.True(opened && mgr.IsOpen);
                Assert.Equal(CommMgr.CommPort.Serial, mgr.Port);

                WBMsg request = WBMsg.Create(WBMsg.CMD.ECHO, 1, new byte[] { 0x01, 0xC0, 0x7D });
                NETv2Pkt pkt = NETv2Pkt.Encode(request);
                AssertEcho(request, (WBMsg)Exchange(mgr, pkt));
                // TxMsg hands on the very packet object given to SendMsg, and LastSentMsg still
                // holds it after the reply.
                Assert.Same(pkt, sent);
                Assert.Same(pkt, mgr.LastSentMsg);

                // The protocol is switched on the open port without reopening it. The ID reply
                // starts with the same two bytes that Create writes for an ID query.
                mgr.CommProtocol = CommMgr.Protocol.UPK300;
                Msg id = Exchange(mgr, Upk300Pkt.Create((byte)Upk300Pkt.CMD.ID, null));
                Assert.Equal(new byte[] { 0x55, 0x49 }, id.Data.Take(2));
            }
            finally
            {
                mgr.Close();
                StopSerialDevice(device, 7);
            }
            Assert.True(closed);
            Assert.False(mgr.IsOpen);
        }

        [Fact]
        public void Usb_QueuesMessagesSentWhileReplyPending()
        {
            CommMgr mgr = new CommMgr { SiUsbDevIndex = 0, CommProtocol = CommMgr.Protocol.NETV2 };
            WBMsg[] requests = Enumerable.Range(0, 3).Select(i => WBMsg.Create(WBMsg.CMD.ECHO, 1, new byte[] { (byte)i })).ToArray();
            var log = new List<string>();
            var replies = new List<WBMsg>();
            var done = new ManualResetEvent(false);
            mgr.Open(CommMgr.CommPort.USB);
            new CommMgr();   // another instance leaves this one's device open
            try
            {
                mgr.TxMsg += (s, e) =>
                {
                    // The framed bytes are decoded through the sent packet to read its token. Each
                    // Create gives a new token, so the three requests can be told apart.
                    lock (log) log.Add("tx " + ((NETv2Pkt)e.Message).Decode(e.Message.Data, e.Message.Size).Header.Token);
                    // The nested sends run only on the first transmission, while its reply is
                    // still pending.
                    if (log.Count == 1)
                    {
                        // the first reply is pending: these two wait in the queue
                        mgr.SendMsg(NETv2Pkt.Encode(requests[1]));
                        mgr.SendMsg(NETv2Pkt.Encode(requests[2]));
                    }
                };
                mgr.RxMsg += (s, e) =>
                {
                    WBMsg reply = (WBMsg)e.Message;
                    lock (log) log.Add("rx " + reply.Header.Token);
                    replies.Add(reply);
                    if (replies.Count == 3) done.Set();
                };
                mgr.SendMsg(NETv2Pkt.Encode(requests[0]));

                Assert.True(done.WaitOne(Wait), "replies missing");
                // The expected log by token is tx0 rx0 tx1 rx1 tx2 rx2: each queued message goes
                // out, in send order, only after the previous reply.
                Assert.Equal(requests.SelectMany(m => new[] { "tx " + m.Header.Token, "rx " + m.Header.Token }), log);
                for (int i = 0; i < 3; i++)
                    AssertEcho(requests[i], replies[i]);
            }
            finally
            {
                mgr.Close();
            }
        }

        [Fact]
        public void Usb_Upk300_AnswersIdQueryAndIrPacket()
        {
            CommMgr mgr = new CommMgr { SiUsbDevIndex = 0, CommProtocol = CommMgr.Protocol.UPK300 };
            mgr.Open(CommMgr.CommPort.USB);
            try
            {
                Msg id = Exchange(mgr, Upk300Pkt.Create((byte)Upk300Pkt.CMD.ID, null));
                // The ID reply is longer than start, command and end bytes, and ends with the same
                // 04 end byte that Create writes.
                Assert.True(id.Size > 3);
                Assert.Equal(new byte[] { 0x55, 0x49 }, id.Data.Take(2));
                Assert.Equal(0x04, id.Data[id.Size - 1]);

                WBMsg request = WBMsg.Create(WBMsg.CMD.STATUS, 1, new byte[] { 0x04, 0x06 });
                // Under UPK300, RxMsg hands on the raw packet, so the test checks the ACK end byte
                // itself and then decodes the message with Upk300Pkt.Decode.
                Msg reply = Exchange(mgr, Upk300Pkt.Encode(request));
                Assert.Equal(Upk300Pkt.ACK, reply.Data[reply.Size - 1]);
                AssertEcho(request, Upk300Pkt.Decode(reply.Data, reply.Size));
            }
            finally
            {
                mgr.Close();
            }
        }

        [Fact]
        public void Timeout_CarriesMessageAndResendStopsAtSendMaxTries()
        {
            CommMgr mgr = new CommMgr { SiUsbDevIndex = 0, RespTimeout = 100, SendMaxTries = 3 };
            var sent = new List<Msg>();
            var timedOut = new List<Msg>();
            var resent = new List<bool>();
            var gaveUp = new ManualResetEvent(false);
            mgr.Open(CommMgr.CommPort.USB);
            try
            {
                mgr.TxMsg += (s, e) => sent.Add(e.Message);
                mgr.Timeout += (s, e) =>
                {
                    timedOut.Add(e.Message);
                    // Each retry is driven from inside Timeout. Trace: send, timeout, true; send,
                    // timeout, true; send, timeout, false. So SendMaxTries 3 counts the first
                    // send.
                    resent.Add(mgr.ResendLastMsg());
                    if (!resent.Last()) gaveUp.Set();
                };
                NETv2Pkt pkt = NETv2Pkt.Encode(WBMsg.Create(WBMsg.CMD.ECHO, 2, null));   // nobody at 2
                mgr.SendMsg(pkt);

                Assert.True(gaveUp.WaitOne(Wait), "ResendLastMsg never gave up");
                Assert.Equal(new[] { true, true, false }, resent);
                // Every retry reports the same packet object through both TxMsg and Timeout.
                Assert.Equal(new Msg[] { pkt, pkt, pkt }, sent);
                Assert.Equal(new Msg[] { pkt, pkt, pkt }, timedOut);
            }
            finally
            {
                mgr.Close();
            }
        }

        [Fact]
        public void Usb_ReplyToResendLetsNextMessageGo()
        {
            CommMgr mgr = new CommMgr { SiUsbDevIndex = 0 };
            var replied = new AutoResetEvent(false);
            mgr.Open(CommMgr.CommPort.USB);
            try
            {
                Exchange(mgr, NETv2Pkt.Encode(WBMsg.Create(WBMsg.CMD.ECHO, 1, null)));
                // It is hooked after Exchange so that only the resend's reply sets it.
                // ResendLastMsg still works after an answered message, since LastSentMsg is kept.
                mgr.RxMsg += (s, e) => replied.Set();
                Assert.True(mgr.ResendLastMsg());
                Assert.True(replied.WaitOne(Wait), "no reply to the resend");

                WBMsg next = WBMsg.Create(WBMsg.CMD.STATUS, 1, new byte[] { 0x01 });
                // This exchange passes only if the reply to the resend ended the pending state.
                AssertEcho(next, (WBMsg)Exchange(mgr, NETv2Pkt.Encode(next)));
            }
            finally
            {
                mgr.Close();
            }
        }

        [Fact]
        public void Flush_DropsQueuedMessages()
        {
            // A RespTimeout of 1000 leaves time to queue a message and Flush before the first one
            // times out.
            CommMgr mgr = new CommMgr { SiUsbDevIndex = 0, RespTimeout = 1000 };
            var sent = new List<Msg>();
            var timedOut = new ManualResetEvent(false);
            mgr.Open(CommMgr.CommPort.USB);
            try
            {
                mgr.TxMsg += (s, e) => sent.Add(e.Message);
                mgr.Timeout += (s, e) => timedOut.Set();
                NETv2Pkt unanswered = NETv2Pkt.Encode(WBMsg.Create(WBMsg.CMD.ECHO, 2, null));
                mgr.SendMsg(unanswered);
                mgr.SendMsg(NETv2Pkt.Encode(WBMsg.Create(WBMsg.CMD.ECHO, 1, null)));   // queued
                // Flush drops the queued echo and clears LastSentMsg, yet the timeout of the
                // message already sent still fires.
                mgr.Flush();
                Assert.Null(mgr.LastSentMsg);
                Assert.True(timedOut.WaitOne(Wait), "no timeout");

                NETv2Pkt next = NETv2Pkt.Encode(WBMsg.Create(WBMsg.CMD.STATUS, 1, null));
                Exchange(mgr, next);
                // The queued echo never went out: only the unanswered message and next were
                // transmitted.
                Assert.Equal(new Msg[] { unanswered, next }, sent);
            }
            finally
            {
                mgr.Close();
            }
        }

        [Fact]
        public void Open_ThrowsForMissingPort()
        {
            CommMgr mgr = new CommMgr { ComIndex = 99, SiUsbDevIndex = 5 };

            // Both port kinds fail with a plain Exception carrying the same message, and the
            // manager stays closed.
            Assert.Equal("Can't open selected port.", Assert.Throws<Exception>(() => mgr.Open(CommMgr.CommPort.Serial)).Message);
            Assert.Equal("Can't open selected port.", Assert.Throws<Exception>(() => mgr.Open(CommMgr.CommPort.USB)).Message);
            Assert.False(mgr.IsOpen);
        }

        [Fact]
        public void FindsDevicesAndPorts()
        {
            CommMgr mgr = new CommMgr();

            Assert.Equal(new[] { "WB0001" }, mgr.FindSiUSBDevices());
            Assert.NotNull(mgr.AvailableCOMPorts);
            Assert.StartsWith("v", mgr.SilabsDllVer);
            Assert.StartsWith("v", mgr.SilabsDriverVer);
        }
    }
}
