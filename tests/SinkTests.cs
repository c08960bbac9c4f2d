/*
 * Plays the device side against WFDBroadcast. Each test builds notifications in unmanaged memory
 * at the byte offsets of MiracastLib's WFD_DISPLAY_SINK_NOTIFICATION and hands them, with a result
 * block, to the sink through WFDDisplaySinkNotify. It then checks the bytes the sink wrote and the
 * event types it raised. xUnit makes a new SinkTests for each test, so every test gets a freshly
 * started sink, and Dispose stops it before freeing the blocks. Parallel runs are off for the
 * whole assembly, so no two tests use the sink or LANG at once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using Vlc.DotNet.Wpf.Samples;
using Xunit;
using EventType = Vlc.DotNet.Wpf.Samples.WFDBroadcastEventArgs._WFDEventType;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// WFDBroadcast on the WiFiDisplay stand-in, with the test acting as the device.
    /// </summary>
    public class SinkTests : IDisposable
    {
        /// <summary>
        /// Hands a notification and a result block to the running sink's callback; the provisioning
        /// test expects 0 back.
        /// </summary>
        [DllImport("WiFiDisplay.dll")]
        private static extern uint WFDDisplaySinkNotify(IntPtr notification, IntPtr result);

        private const string Profile = "<?xml version=\"1.0\"?><WFDProfile><groupName>DIRECT-xy</groupName><groupID>" +
            "<deviceAddress>0a:1b:2c:3d:4e:5f</deviceAddress><SSID>DIRECT-xy</SSID></groupID></WFDProfile>";

        private readonly List<WFDBroadcastEventArgs> _events = new List<WFDBroadcastEventArgs>();
        private readonly List<IntPtr> _blocks = new List<IntPtr>();
        private readonly WFDBroadcast _sink;
        /// <summary>
        /// Runs inside the event handler, so a test can react while the sink is still handling a
        /// notification, before the result is written.
        /// </summary>
        private Action<WFDBroadcastEventArgs> _onEvent = args => { };

        public SinkTests()
        {
            _sink = new WFDBroadcast((sender, args) => { _events.Add(args); _onEvent(args); });
            _sink.Start();
        }

        public void Dispose()
        {
            _sink.Stop();
            _blocks.ForEach(Marshal.FreeHGlobal);
        }

        private EventType[] Raised => _events.Where(e => e.WFDEventType != EventType.Info).Select(e => e.WFDEventType).ToArray();

        /// <summary>
        /// A fill of 0 leaves unwritten fields at zero; a fill of 0xee lets a test see that the
        /// sink wrote nothing.
        /// </summary>
        private IntPtr Block(int size, byte fill = 0)
        {
            IntPtr block = Marshal.AllocHGlobal(size);
            _blocks.Add(block);
            for (int i = 0; i < size; i++)
            {
                Marshal.WriteByte(block, i, fill);
            }
            return block;
        }

        /// <summary>
        /// Writes the type at byte 4 and the 64-bit session handle at byte 80, where every per-type
        /// info begins.
        /// </summary>
        private IntPtr Notification(int type, long session)
        {
            IntPtr notification = Block(424);
            Marshal.WriteInt32(notification, 4, type);
            Marshal.WriteInt64(notification, 80, session);
            return notification;
        }

        /// <summary>
        /// The address goes at offsets 0 to 5, the SSID length at +8 after two padding bytes, and
        /// the SSID bytes at +12, matching the 44-byte DOT11_WFD_GROUP_ID.
        /// </summary>
        private static void WriteGroupId(IntPtr notification, int offset, string ssid)
        {
            Marshal.Copy(new byte[] { 0x0a, 0x1b, 0x2c, 0x3d, 0x4e, 0x5f }, 0, notification + offset, 6);
            Marshal.WriteInt32(notification, offset + 8, ssid.Length);
            Marshal.Copy(Encoding.ASCII.GetBytes(ssid), 0, notification + offset + 12, ssid.Length);
        }

        private IntPtr ConnectComplete(int rtspPort)
        {
            IntPtr notification = Notification(2, 0x51);
            // Byte 104 = 80 + 24 holds the connect-complete group ID; the profile pointer goes at
            // 80 + 72 = 152 and the port at 80 + 336 = 416.
            WriteGroupId(notification, 104, "DIRECT-xy");
            IntPtr profile = Marshal.StringToHGlobalUni(Profile);
            _blocks.Add(profile);
            Marshal.WriteIntPtr(notification, 152, profile);
            Marshal.WriteInt16(notification, 288, 2);
            Marshal.Copy(new byte[] { 127, 0, 0, 1 }, 0, notification + 292, 4);
            Marshal.WriteInt16(notification, 416, (short)rtspPort);
            return notification;
        }

        [Fact]
        public void StartIsReadyAndASecondStartThatTheSinkRefusesFails()
        {
            Assert.Equal(new[] { EventType.Ready }, Raised);

            // A second Start without a Stop is refused by the sink and reported as initFail.
            _sink.Start();

            Assert.Equal(new[] { EventType.Ready, EventType.initFail }, Raised);
        }

        /// <summary>
        /// The rows show the choice: display wins when it is offered alongside push button or
        /// keypad, and push button or keypad offered alone is taken as it is.
        /// </summary>
        [Theory]
        [InlineData(0x0008 | 0x0080, 0x0008)]
        [InlineData(0x0080, 0x0080)]
        [InlineData(0x0100, 0x0100)]
        [InlineData(0x0008 | 0x0100, 0x0008)]
        public void ProvisioningAnswersWithTheChosenMethod(int offered, int chosen)
        {
            _onEvent = args =>
            {
                // The pass key must be set from the handler, before the sink writes the result
                // that is checked for 1234.
                if (args.WFDEventType == EventType.ShowKeypad)
                    _sink.PassForKeypad = "1234";
            };
            IntPtr notification = Notification(0, 0x42);
            Marshal.WriteInt32(notification, 88, offered);
            IntPtr result = Block(24);

            Assert.Equal(0u, WFDDisplaySinkNotify(notification, result));

            Assert.Contains(EventType.Provision, Raised);
            // The header reads Type 1, Revision 1, Length 24 in little-endian order, followed by
            // result type 0, for provisioning, at byte 4.
            Assert.Equal(new byte[] { 1, 1, 24, 0, 0, 0, 0, 0 }, Read(result, 0, 8));
            Assert.Equal(chosen, Marshal.ReadInt32(result, 8));
            Assert.Equal(chosen == 0x0100, Raised.Contains(EventType.ShowKeypad));
            if (chosen == 0x0008)
            {
                Assert.Equal(8, Marshal.ReadInt32(result, 12));
                Assert.Equal("00000000", Encoding.ASCII.GetString(Read(result, 16, 8)));
            }
            if (chosen == 0x0100)
            {
                Assert.Equal(4, Marshal.ReadInt32(result, 12));
                Assert.Equal("1234", Encoding.ASCII.GetString(Read(result, 16, 4)));
            }
        }

        private static byte[] Read(IntPtr block, int offset, int length)
        {
            var bytes = new byte[length];
            Marshal.Copy(block + offset, bytes, 0, length);
            return bytes;
        }

        [Fact]
        public void ConnectCompleteRunsTheRtspSessionWithTheSourceUpToPlay()
        {
            // Port 0 lets the system choose a free port, which is read back and must reach the
            // sink as the RTSP port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            var rtspEvents = new List<RTSPEventArgs>();
            var rtsp = new RTSPCommunication((sender, args) => { lock (rtspEvents) rtspEvents.Add(args); });
            WFDBroadcastEventArgs trigger = null;
            _onEvent = args =>
            {
                if (args.WFDEventType == EventType.TriggerRTSP)
                {
                    trigger = args;
                    rtsp.StartCommunication(args.RtspAddr, args.RtspPort);
                }
            };

            // The assertions that follow rely on TriggerRTSP being raised before this call
            // returns.
            WFDDisplaySinkNotify(ConnectComplete(port), Block(24));

            Assert.Equal(IPAddress.Loopback, trigger.RtspAddr);
            Assert.Equal(port, trigger.RtspPort);
            using (var source = new RtspSource(listener.AcceptTcpClient()))
            {
                // The first request is split across two writes 200 ms apart, so the sink has to
                // join a message that arrives in pieces.
                source.Send("OPTIONS * RTSP/1.0\r\nCS");
                System.Threading.Thread.Sleep(200);
                source.Send("eq: 1\r\nRequire: org.wfa.wfd1.0\r\n\r\n");
                // The sink answers the OPTIONS and also sends its own OPTIONS request, likewise
                // numbered CSeq 1.
                source.WaitFor("OPTIONS * RTSP/1.0\r\nCSeq: 1");
                Assert.Contains("RTSP/1.0 200 OK\r\nCSeq: 1\r\nPublic: org.wfa.wfd1.0", source.Received);
                source.Send("RTSP/1.0 200 OK\r\nCSeq: 1\r\nPublic: org.wfa.wfd1.0, GET_PARAMETER, SET_PARAMETER\r\n\r\n");
                // Content-Length 22 covers the 20 characters of wfd_client_rtp_ports plus CRLF;
                // the 43 and 27 below are counted the same way.
                source.Send("GET_PARAMETER rtsp://localhost/wfd1.0 RTSP/1.0\r\nCSeq: 2\r\nContent-Type: text/parameters\r\n" +
                    "Content-Length: 22\r\n\r\nwfd_client_rtp_ports\r\n");
                source.WaitFor("RTSP/1.0 200 OK\r\nCSeq: 2\r\n");
                source.Send("SET_PARAMETER rtsp://localhost/wfd1.0 RTSP/1.0\r\nCSeq: 3\r\nContent-Type: text/parameters\r\n" +
                    "Content-Length: 43\r\n\r\nwfd_client_rtp_ports: RTP/AVP/UDP;unicast\r\n");
                source.WaitFor("RTSP/1.0 200 OK\r\nCSeq: 3\r\n");
                source.Send("SET_PARAMETER rtsp://localhost/wfd1.0 RTSP/1.0\r\nCSeq: 4\r\nContent-Type: text/parameters\r\n" +
                    "Content-Length: 27\r\n\r\nwfd_trigger_method: SETUP\r\n");
                source.WaitFor("RTSP/1.0 200 OK\r\nCSeq: 4\r\n");
                // The sink numbers its SETUP 5, one past the source's last CSeq of 4, and offers
                // rtsp._udpPort1 as its RTP port.
                source.WaitFor("SETUP rtsp://127.0.0.1/wfd1.0/streamid=0 RTSP/1.0\r\nCSeq: 5\r\n" +
                    "Transport: RTP/AVP/UDP;unicast;client_port=" + rtsp._udpPort1 + "\r\n\r\n");
                source.Send("RTSP/1.0 200 OK\r\nCSeq: 5\r\nSession: 6B8B4567;timeout=30\r\n" +
                    "Transport: RTP/AVP/UDP;unicast;client_port=" + rtsp._udpPort1 + "\r\n\r\n");
                // PLAY carries the session ID without the ;timeout=30 that came with it.
                source.WaitFor("PLAY rtsp://127.0.0.1/wfd1.0/streamid=0 RTSP/1.0\r\nCSeq: 6\r\nSession: 6B8B4567\r\n\r\n");
            }
            // Closing the source's connection must be reported as TriggerDisconnect within 10
            // seconds.
            Assert.True(System.Threading.SpinWait.SpinUntil(() =>
            {
                lock (rtspEvents) return rtspEvents.Any(e => e.RTSPEventType == RTSPEventArgs.EventArgsType.TriggerDisconnect);
            }, 10000), "the source's close was not reported");
            rtsp.StopCommunication();
            listener.Stop();

            lock (rtspEvents)
            {
                var play = rtspEvents.Single(e => e.RTSPEventType == RTSPEventArgs.EventArgsType.TriggerRSP);
                Assert.Equal(rtsp._udpPort1, play.RtpPort);
            }
        }

        [Fact]
        public void ReconnectAnswersWithTheProfileOfAGroupConnectedBeforeOnly()
        {
            WFDDisplaySinkNotify(ConnectComplete(0), Block(24));
            // The info message dumps the group ID in hex, one line per field: the address with its
            // two padding bytes, the length 9, then the SSID's ASCII bytes.
            Assert.Contains(_events, e => e.WFDEventMsg.StartsWith("0a 1b 2c 3d 4e 5f 00 00 \n09 00 00 00 \n44 49 52 45 43 54 2d 78 79 00 "));

            // DIRECT-zz was never connected, so the sink leaves the result untouched, with every
            // byte still 0xee.
            IntPtr unknown = Notification(1, 0x61);
            WriteGroupId(unknown, 88, "DIRECT-zz");
            IntPtr untouched = Block(24, 0xee);
            WFDDisplaySinkNotify(unknown, untouched);
            Assert.All(Read(untouched, 0, 24), b => Assert.Equal(0xee, b));

            IntPtr known = Notification(1, 0x62);
            WriteGroupId(known, 88, "DIRECT-xy");
            IntPtr result = Block(24, 0xee);
            // DIRECT-xy matches the connected group, so the result gets the header, type 1 and a
            // pointer to the same profile text.
            WFDDisplaySinkNotify(known, result);
            Assert.Equal(new byte[] { 1, 1, 24, 0, 1, 0, 0, 0 }, Read(result, 0, 8));
            Assert.Equal(Profile, Marshal.PtrToStringUni(Marshal.ReadIntPtr(result, 8)));
            Assert.Equal(new[] { EventType.Ready, EventType.TriggerRTSP, EventType.Reconnect, EventType.Reconnect }, Raised);
        }

        [Theory]
        [InlineData(3, "NeedRestart, Fail")]
        [InlineData(4, "TriggerDisconnect, NeedRestart, Disconnected")]
        public void ConnectFailedAndDisconnectedCloseEveryTrackedSession(int type, string raised)
        {
            // Provisioning session 0x71 (113) makes the sink track it before the failure arrives
            // for session 0x72 (114).
            IntPtr provision = Notification(0, 0x71);
            Marshal.WriteInt32(provision, 88, 0x0080);
            WFDDisplaySinkNotify(provision, Block(24));
            _events.Clear();

            // No result block is passed, because failure and disconnect notifications get no
            // answer.
            WFDDisplaySinkNotify(Notification(type, 0x72), IntPtr.Zero);

            Assert.Equal(raised, string.Join(", ", Raised));
            var infos = _events.Select(e => e.WFDEventMsg).ToList();
            Assert.Contains("Close session: 113", infos);
            Assert.Contains("Close session: 114", infos);
        }

        /// <summary>
        /// The Wi-Fi Display source's side of one RTSP connection.
        /// </summary>
        private sealed class RtspSource : IDisposable
        {
            private readonly TcpClient _client;
            private readonly StringBuilder _received = new StringBuilder();

            public RtspSource(TcpClient client)
            {
                _client = client;
                // A 10-second timeout makes WaitFor fail instead of hanging if the sink stays
                // silent.
                _client.GetStream().ReadTimeout = 10000;
            }

            public string Received => _received.ToString();

            public void Send(string message)
            {
                byte[] bytes = Encoding.ASCII.GetBytes(message);
                _client.GetStream().Write(bytes, 0, bytes.Length);
            }

            /// <summary>
            /// Reads until the text appears anywhere in everything received so far, so earlier
            /// output counts too. A read of 0 means the sink closed the connection.
            /// </summary>
            public void WaitFor(string text)
            {
                var buffer = new byte[4096];
                while (!Received.Contains(text))
                {
                    int read = _client.GetStream().Read(buffer, 0, buffer.Length);
                    Assert.True(read > 0, "the sink closed the connection; it sent:\n" + Received);
                    _received.Append(Encoding.ASCII.GetString(buffer, 0, read));
                }
            }

            public void Dispose() => _client.Close();
        }
    }
}
