/*
 * Runs the receiving side of an RTSP control session over TCP: it connects to a given address and
 * port, answers the peer's OPTIONS, GET_PARAMETER and SET_PARAMETER requests, and sends SETUP and
 * then PLAY when the peer's trigger arrives. Received bytes pass from rtspRecvCallback through
 * CompleteLength into _response. ProcessResponse then cuts that text into single messages, and
 * ProcessData picks a handler and advances _miraState. All output goes to the one handler given to
 * the constructor as RTSPEventArgs: Info for log text, TriggerRSP when the SETUP reply arrives,
 * and TriggerDisconnect when the link ends. StartCommunication must run first because it stores
 * the peer and chooses the local RTP port; StopCommunication silences output and ends the receive
 * loop.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Threading;

namespace Vlc.DotNet.Wpf.Samples
{
    /// <summary>
    /// Carries one notification to the handler; the constructor sets only the type, text and text
    /// kind, and NotifyPlay also fills the port and address fields.
    /// </summary>
    public class RTSPEventArgs:EventArgs
    {
        /// <summary>
        /// Info carries log text in EventMsg, TriggerRSP marks the reply to the SETUP sent, and
        /// TriggerDisconnect marks the end of the connection.
        /// </summary>
        public enum EventArgsType
        {
            Info,
            TriggerRSP,
            TriggerDisconnect
        }
        public RTSPEventArgs.EventArgsType RTSPEventType;
        public String EventMsg;
        public RTSPCommunication.TxtType TextType;
        /// <summary>
        /// Filled only for TriggerRSP, with the local RTP port that was offered in SETUP.
        /// </summary>
        public int RtpPort;
        /// <summary>
        /// Filled only for TriggerRSP; it is 0 unless a SET_PARAMETER carried a parsable UIBC port.
        /// </summary>
        public int UIBCPort;
        /// <summary>
        /// Filled only for TriggerRSP, with the address of the RTSP peer.
        /// </summary>
        public System.Net.IPAddress UIBCAddr;
        public RTSPEventArgs(RTSPEventArgs.EventArgsType type, String msg, RTSPCommunication.TxtType txtType)
        {
            this.EventMsg = msg;
            this.RTSPEventType = type;
            this.TextType = txtType;
        }
    }
    public class RTSPCommunication
    {
        public delegate void RTSPCommunicationEventHandler(Object sender, RTSPEventArgs args);

        /// <summary>
        /// Handshake progress kept by ProcessData: the first OPTIONS gives OPTIONS, the first
        /// GET_PARAMETER gives GET_PARAMS, the next two SET_PARAMETER requests give SET_PARAMS1 and
        /// SET_PARAMS2, a setup trigger gives SETUP from any state, a SETUP reply with a session
        /// gives SETUP_READY, and sending PLAY gives PLAY.
        /// </summary>
        public enum MiracastState
        {
            INIT,
            OPTIONS,
            GET_PARAMS,
            SET_PARAMS1,
            SET_PARAMS2,
            SETUP,
            SETUP_READY,
            PLAY
        }

        /// <summary>
        /// Kind of a message, chosen from its first word in ProcessData; NONE means no known prefix
        /// matched, so the switch falls through to its default.
        /// </summary>
        public enum RSTP_TYPE
        {
            OPTIONS, SET_PARAMETER, GET_PARAMETER, RTSP, NONE
        }

        /// <summary>
        /// Tags the text passed to PushText so the handler can tell sent text, received text,
        /// status lines and exception text apart.
        /// </summary>
        public enum TxtType
        {
            TCP_SEND, TCP_RECV, UDP_RECV, SYS, ERROR, COUNT
        }

        /// <summary>
        /// Local RTP port offered in the GET_PARAMETER reply and in SETUP; StartCommunication
        /// resets it to 24030 and then raises it past any port that has an active UDP or TCP
        /// listener.
        /// </summary>
        public ushort _udpPort1 = 24030;
        private const int _udpPort2 = 6579;
        /// <summary>
        /// Byte count passed to each BeginReceive on StateObject.Buffer, so it must not exceed
        /// StateObject.BufferSize.
        /// </summary>
        private const int _bufferSize = 2048;
        private int _setSendBufferSize = 16384;
        private bool _wfd_uibc_setting = false;
        /// <summary>
        /// UIBC port read from SET_PARAMETER; a failed parse sets it to 0.
        /// </summary>
        private ushort _wfd_uibc_port = 0;
        private bool _noDelay = true;

        private Boolean _playing = false;
        /// <summary>
        /// Time the last PLAY was sent; a TEARDOWN carried in SET_PARAMETER is acted on only more
        /// than 5 seconds after this time.
        /// </summary>
        private DateTime _lastPlayTime = new DateTime();

        private RTSPCommunicationEventHandler _eventHandler;

        private int _rtspPort;
        private System.Net.IPAddress _rtspAddr;
        private bool _connectedOnce = false;
        /// <summary>
        /// CSeq of the SETUP waiting for its reply, or -1 when none is pending; parsed CSeq values
        /// are never negative, so -1 matches no reply.
        /// </summary>
        private int _setupCseq = -1;
        private String _session = String.Empty;
        private MiracastState _miraState = MiracastState.INIT;
        private int _sessionCseq = 0;
        /// <summary>
        /// CSeq used for the next SETUP or PLAY; it is set to one past the second SET_PARAMETER's
        /// CSeq, and later to one past the SETUP reply's CSeq.
        /// </summary>
        private int _lastCSeq = -1;
        /// <summary>
        /// Counts reconnect attempts made by _timer_Tick; at most five are made.
        /// </summary>
        private int _retry = 0;
        /// <summary>
        /// Only the first connect that succeeds after SetupRTSPConnection is stored in _client and
        /// starts receiving.
        /// </summary>
        private Boolean _inited = false;
        /// <summary>
        /// Once set, PushText stops reporting and rtspRecvCallback returns without posting another
        /// read.
        /// </summary>
        private Boolean _exiting = false;

        private byte[] _buffer = new byte[_bufferSize];
        /// <summary>
        /// Holds the whole messages from the latest read; ProcessResponse takes this text and
        /// clears it while holding _lock.
        /// </summary>
        private String _response = string.Empty;
        private System.Net.Sockets.Socket _client = null;
        private Object _lock = new Object();
        /// <summary>
        /// Prefixes that start a new message in ProcessResponse; the order matches the
        /// _headers[0..3] checks there, so reordering changes which branch fires.
        /// </summary>
        private String[] _headers = new String[4] { "OPTIONS", "RTSP/", "GET_PARAMETER", "SET_PARAMETER" };

        /// <summary>
        /// Created in StartCommunication with a 3-second interval; every tick stops the timer
        /// before it tries again.
        /// </summary>
        private DispatcherTimer _timer = null;

        public RTSPCommunication(RTSPCommunicationEventHandler eventHandler)
        {
            this._eventHandler = eventHandler;
        }

        /// <summary>
        /// Stopping first means one tick gives one attempt. The post-increment compares the old
        /// count, so ticks 1 to 5 reconnect and the sixth tick only logs.
        /// </summary>
        private void _timer_Tick(Object sender, EventArgs e)
        {
            _timer.Stop();

            if (_retry++ < 5)
            {
                this.PushText(String.Format("Init rtsp connection again, {0}...", this._retry.ToString()), TxtType.SYS);
                this.SetupRTSPConnection();
            }
            else
            {
                this.PushText("Stop retry, closing...", TxtType.SYS);
            }
        }

        private String AppendCommonResponse(int cseq)
        {
            String str = "";
            str += ("User-Agent: stagefright/1.1 (Linux;Android 4.1)\r\n");
            if (cseq >= 0)
            {
                str += (String.Format("CSeq: %d\r\n", cseq));
            }

            return str;
        }

        /// <summary>
        /// This call is not silenced by _exiting, unlike PushText.
        /// </summary>
        private void NotifyDisconnect()
        {
            if (_eventHandler != null)
            {
                RTSPEventArgs ea = new RTSPEventArgs(RTSPEventArgs.EventArgsType.TriggerDisconnect, String.Empty, TxtType.SYS);
                _eventHandler.Invoke(this, ea);
            }
        }

        /// <summary>
        /// Passes the raw SETUP reply as EventMsg, with the RTP port, the UIBC port (0 if none has
        /// been received yet) and the peer address.
        /// </summary>
        private void NotifyPlay(String txt)
        {
            if (this._eventHandler != null)
            {
                RTSPEventArgs ea = new RTSPEventArgs(RTSPEventArgs.EventArgsType.TriggerRSP, txt, TxtType.SYS);
                ea.RtpPort = _udpPort1;
                ea.UIBCPort = _wfd_uibc_port;
                ea.UIBCAddr = _rtspAddr;
                
                this._eventHandler.Invoke(this, ea);
            }
        }

        /// <summary>
        /// Builds the body by echoing each request line that exactly equals a table key, followed
        /// by its fixed value. For example, the lines "wfd_audio_codecs" and "wfd_foo" give a body
        /// holding only the audio line. Content-Length is a character count, which matches the byte
        /// count because the text is sent as ASCII.
        /// </summary>
        public void OnGetParameterCmd(int c, String[] lines)
        {
            String str;
            Dictionary<String, String> dic = new Dictionary<string, string>();
            dic.Add("wfd_content_protection", "none");
            dic.Add("wfd_video_formats", "00 01 02 08 000194ab 05555555 00000555 02 0000 00ff 11 0780 0438, 01 08 00019ceb 05557fff 00000fff 02 0000 00ff 11 0780 0438");
            dic.Add("wfd_audio_codecs", "LPCM 00000003 02, AAC 00000001 02, AC3 00000000 02");
            dic.Add("wfd_uibc_capability", "input_category_list=GENERIC, HIDC;generic_cap_list=Keyboard, Mouse, MultiTouch;hidc_cap_list=Keyboard/USB, Mouse/USB;port=none");
            // Uses _udpPort1 as it stands when the request is handled.
            dic.Add("wfd_client_rtp_ports", string.Format("RTP/AVP/UDP;unicast {0} 0 mode=play", _udpPort1));

            String param = "";
            for(int i = 0; i < lines.Length; i++)
            {
                String line = lines[i];
                if(line.StartsWith("wfd_"))
                {
                    if (dic.TryGetValue(line, out str))
                    {
                        param += (String.Format("{0}: {1}\r\n", line, str));
                    }
                
                }
            }

            // If no key is known, the body is empty and Content-Length is 0.
            String res = string.Format("RTSP/1.0 200 OK\r\nCSeq: {0}\r\nContent-Type: text/parameters\r\nContent-Length: {1}\r\n\r\n{2}", c, param.Length, param);

            Send(res);
        }

        /// <summary>
        /// Replies 200 OK to the peer's OPTIONS, listing the methods this side accepts, and then
        /// sends its own OPTIONS; both messages carry the peer's CSeq c.
        /// </summary>
        private void OnOptionCmd(int c)
        {
            String str = string.Format("RTSP/1.0 200 OK\r\nCSeq: {0}\r\nPublic: org.wfa.wfd1.0, GET_PARAMETER, SET_PARAMETER\r\n\r\n", c);
            Send(str);
            String cmd = string.Format("OPTIONS * RTSP/1.0\r\nCSeq: {0}\r\nRequire: {1}\r\n\r\n", c, "org.wfa.wfd1.0");
            Send(cmd);
        }

        private void OnResponse(int c)
        {

        }
        /// <summary>
        /// A TEARDOWN line is acted on only while playing and more than 5 seconds after PLAY. It
        /// sends a TEARDOWN request, reports the disconnect, clears _playing and skips the 200 OK.
        /// The UIBC lines are read whether or not a teardown happens.
        /// </summary>
        private void OnSetParameterCmd(int c, String[] lines)
        {
            bool should_teardown = false;
            if (_playing && DateTime.Now.Subtract(_lastPlayTime).TotalSeconds > 5) // playing timeout
            {
                for (int i = 0; i < lines.Length; i++)
                {
                    String line = lines[i];
                    if (line.Contains("TEARDOWN"))
                    {
                        should_teardown = true;
                        String res = String.Format("TEARDOWN rtsp://{0}/wfd1.0/streamid=0 RTSP/1.0\r\nCSeq: {1}\r\nSession: {2}\r\n\r\n", _rtspAddr.ToString(), c, _session);
                        Send(res);
                        NotifyDisconnect();                       
                        break;
                    }
                }
            }
            for (int i = 0; i < lines.Length; i++)
            {
                String line = lines[i];
                if (line.Contains("wfd_uibc_capability"))
                {
                    // For example, "wfd_uibc_capability: input_category_list=GENERIC;port=5000"
                    // splits into parts; the first part that contains "port" gives "5000", which
                    // is stored in _wfd_uibc_port.
                    String[] parts = line.Split(';');
                    foreach (var p in parts)
                    {
                        if (p.Contains("port"))
                        {
                            String[] part = p.Split('=');
                            // A value such as "port=none" fails to parse, and TryParse leaves the
                            // port at 0.
                            UInt16.TryParse(part[1], out _wfd_uibc_port);
                            PushText(String.Format("uibc port get: {0}", _wfd_uibc_port), TxtType.SYS);
                            break;
                        }
                    }
                }
                else if (line.Contains("wfd_uibc_setting"))
                {
                    // Any such line that contains "enable" counts as enabled, and every other such
                    // line counts as disabled.
                    if (line.Contains("enable"))
                    {
                        _wfd_uibc_setting = true;
                        PushText(line, TxtType.SYS);
                    }
                    else
                    {
                        _wfd_uibc_setting = false;
                        PushText(line, TxtType.SYS);
                    }
                }
                
            }
            if (!should_teardown)
            {                
                String res = String.Format("RTSP/1.0 200 OK\r\nCSeq: {0}\r\n\r\n", c);
                Send(res);
            }
            else
                _playing = false;
        }

        /// <summary>
        /// Handles one message already split out by ProcessResponse. Input shorter than 10
        /// characters is dropped silently, and any exception is reported as ERROR text rather than
        /// thrown to the receive callback.
        /// </summary>
        private void ProcessData(String strData)
        {
            if (strData.Length < 10) return;
            try
            {
                RSTP_TYPE rspType = RSTP_TYPE.NONE;
                int cseq = -1;

                if (strData.StartsWith("OPTIONS"))
                {
                    rspType = RSTP_TYPE.OPTIONS;
                }
                else if (strData.StartsWith("RTSP/"))
                {
                    rspType = RSTP_TYPE.RTSP;
                }
                else if (strData.StartsWith("GET_PARAMETER"))
                {
                    rspType = RSTP_TYPE.GET_PARAMETER;
                }
                else if (strData.StartsWith("SET_PARAMETER"))
                {
                    rspType = RSTP_TYPE.SET_PARAMETER;
                }
                else
                {
                    PushText("no match header", TxtType.SYS);
                }

                // With NewLine equal to "\r\n", splitting on both characters leaves an empty
                // string between each \r and \n; the loops below skip those empty strings.
                String[] lines = strData.Split(Environment.NewLine.ToCharArray());
                foreach (String line in lines)
                {
                    // The first CSeq line wins. " 3" after the colon parses as 3 because leading
                    // white space is allowed. A value that fails to parse sets cseq to 0, not -1.
                    if (line.Length > 0 && cseq < 0)
                    {
                        if (line.Contains("CSeq"))
                        {
                            String[] p = line.Split(':');
                            if (p.Length > 1)
                            {
                                Int32.TryParse(p[1], out cseq);
                            }
                        }
                    }
                }

                // With no CSeq, no handler runs, but the setup trigger check below still runs.
                if (cseq >= 0)
                {
                    switch (rspType)
                    {
                        case RSTP_TYPE.OPTIONS:
                            if (_miraState == MiracastState.INIT)
                            {
                                _miraState = MiracastState.OPTIONS;
                            }
                            OnOptionCmd(cseq);
                            break;
                        case RSTP_TYPE.SET_PARAMETER:
                            // After GET_PARAMS, two SET_PARAMETER requests are expected. For
                            // example, if the second one has CSeq 4, _lastCSeq becomes 5 for the
                            // coming SETUP.
                            if (_miraState == MiracastState.GET_PARAMS)
                            {
                                _miraState = MiracastState.SET_PARAMS1;
                            }
                            else if (_miraState == MiracastState.SET_PARAMS1)
                            {
                                _miraState = MiracastState.SET_PARAMS2;
                                _lastCSeq = cseq + 1;
                            }
                            OnSetParameterCmd(cseq, lines);
                            break;
                        case RSTP_TYPE.GET_PARAMETER:
                            if (_miraState == MiracastState.OPTIONS)
                            {
                                _miraState = MiracastState.GET_PARAMS;
                            }
                            OnGetParameterCmd(cseq, lines);
                            break;
                        case RSTP_TYPE.RTSP:
                            // Matching the SETUP's CSeq fires NotifyPlay; resetting to -1 makes it
                            // fire once for each SETUP.
                            if (cseq == _setupCseq)
                            {
                                _setupCseq = -1;
                                NotifyPlay(strData);
                            }
                            // _sessionCseq equals _setupCseq here, so the same SETUP reply also
                            // yields the session id. PLAY is only sent once that id is non-empty.
                            if (_miraState == MiracastState.SETUP && cseq == _sessionCseq)
                            {
                                // For example, "Session: abc;timeout=30" gives "abc". The state
                                // becomes SETUP_READY and, if the reply's CSeq was 5, _lastCSeq
                                // becomes 6, which the PLAY below uses.
                                _session = TryParseSession(lines);
                                if (!String.IsNullOrEmpty(_session))
                                {
                                    _miraState = MiracastState.SETUP_READY;
                                    _lastCSeq = cseq + 1;
                                }
                            }
                            break;
                        default:
                            PushText("no match, do nothing", TxtType.SYS);
                            break;
                    }
                }

                // This runs whatever the type or CSeq of the message, so a trigger line starts
                // SETUP from any state.
                bool should_setup = false;
                foreach (String line in lines)
                {
                    if (line.Length == 0)
                        continue;
                    if (line.Contains("wfd_trigger_method: SETUP"))
                    {
                        should_setup = true;
                        break;
                    }
                }
                if (should_setup)
                {
                    _miraState = MiracastState.SETUP;
                    SendSetupCmd(_lastCSeq);
                    // Recording this after the send is enough, because the reply is read only
                    // after this call returns and the next receive has been posted.
                    _sessionCseq = _lastCSeq;
                }
                else if (_miraState == MiracastState.SETUP_READY)
                {
                    _miraState = MiracastState.PLAY;
                    SendPlayCmd(_lastCSeq);
                }
            }
            catch (Exception ex)
            {
                PushText(ex.ToString(), TxtType.ERROR);
            }
        }
        /// <summary>
        /// Takes _response under _lock and cuts it into messages: each line that starts with one of
        /// _headers passes the text gathered so far to ProcessData and starts new text, and other
        /// lines are appended. For example, a reply followed by a GET_PARAMETER request in the same
        /// read gives two ProcessData calls.
        /// </summary>
        private void ProcessResponse()
        {
            lock (this._lock)
            {
                var response = this._response;
                this._response = string.Empty;

                var t = "";
                RSTP_TYPE prev_rspType = RSTP_TYPE.NONE;
                String[] lines = response.Split(Environment.NewLine.ToCharArray());
                foreach (String line in lines)
                {
                    if (line.StartsWith(_headers[0]))
                    {
                        if (prev_rspType != RSTP_TYPE.NONE)
                        {
                            t += "\r\n";
                            ProcessData(t);
                            t = "";
                        }
                        prev_rspType = RSTP_TYPE.OPTIONS;
                        t += line;
                        t += "\r\n";
                    }
                    else if (line.StartsWith(_headers[1]))
                    {
                        if (prev_rspType != RSTP_TYPE.NONE)
                        {
                            t += "\r\n";
                            ProcessData(t);
                            t = "";
                        }


                        prev_rspType = RSTP_TYPE.RTSP;


                        t += (line);
                        t += ("\r\n");
                    }
                    else if (line.StartsWith(_headers[2]))
                    {
                        if (prev_rspType != RSTP_TYPE.NONE)
                        {
                            t += "\r\n";
                            ProcessData(t);
                            t = "";
                        }

                        prev_rspType = RSTP_TYPE.GET_PARAMETER;

                        t += (line);
                        t += "\r\n";
                    }
                    else if (line.StartsWith(_headers[3]))
                    {
                        if (prev_rspType != RSTP_TYPE.NONE)
                        {
                            t += "\r\n";
                            ProcessData(t);
                            t = "";
                        }

                        prev_rspType = RSTP_TYPE.SET_PARAMETER;

                        t += line;
                        t += "\r\n";
                    }
                    else
                    {
                        t += line;
                        t += "\r\n";
                    }
                }
                // The last message has no header after it, so it is passed on here; a tail shorter
                // than 10 characters is dropped by ProcessData.
                t += "\r\n";

                ProcessData(t);
            }
        }
        /// <summary>
        /// Calls the handler on whichever thread calls PushText, including socket callback threads;
        /// it does nothing after _exiting is set or when there is no handler.
        /// </summary>
        private void PushText(String txt, TxtType type)
        {
            if (_exiting || _eventHandler == null)
                return;
            this._eventHandler.Invoke(this, new RTSPEventArgs(RTSPEventArgs.EventArgsType.Info, txt, type));
        }
        /// <summary>
        /// Starts the receive loop with one new StateObject, which every later read on this socket
        /// reuses.
        /// </summary>
        private void Recv(System.Net.Sockets.Socket client)
        {
            try
            {
                this.PushText("TCP: Start receiving..." + client.RemoteEndPoint.ToString(), TxtType.SYS);
                var stateObject = new StateObject();
                stateObject.WorkSocket = client;

                client.BeginReceive(stateObject.Buffer, 0, _bufferSize, System.Net.Sockets.SocketFlags.None, this.rtspRecvCallback, stateObject);
            }
            catch (Exception e)
            {
                this.PushText(e.ToString(), TxtType.ERROR);
            }
        }
        /// <summary>
        /// Completes one read, moves whole messages into _response, processes them and posts the
        /// next read. It returns without posting another read when _exiting is set or the peer has
        /// closed.
        /// </summary>
        private void rtspRecvCallback(IAsyncResult ar)
        {
            if (this._exiting)
                return;
            try
            {
                StateObject stateObj = ar.AsyncState as StateObject;
                if (stateObj == null)
                {
                    this.PushText("state null", TxtType.SYS);
                }
                else
                {
                    System.Net.Sockets.Socket client = stateObj.WorkSocket;
                    if (client == null)
                    {
                        this.PushText("client null", TxtType.SYS);
                    }
                    else
                    {
                        // Zero bytes means the peer closed the connection; that is reported
                        // below and no further receive is posted.
                        int data = client.EndReceive(ar);
                        if (data > 0)
                        {
                            // ASCII decoding gives one character per byte, so the character counts
                            // in CompleteLength equal the byte counts of Content-Length.
                            stateObj.SB.Append(Encoding.ASCII.GetString(stateObj.Buffer, 0, data));
                            // The same StateObject serves every receive, so SB keeps a message that
                            // is split across TCP reads until the rest arrives; only whole messages
                            // go on to ProcessResponse.
                            int whole = CompleteLength(stateObj.SB.ToString());
                            // For example, with "RTSP/1.0 200 OK\r\nCSeq: 1\r\n\r\nOPT" buffered,
                            // whole is 28: the first message is taken and "OPT" waits. If whole is
                            // 0, _response is empty and nothing is processed.
                            this._response = stateObj.SB.ToString(0, whole);
                            stateObj.SB.Remove(0, whole);
                            PushText("[RECV]", TxtType.SYS);
                            PushText(_response, TxtType.TCP_RECV);
                        }
                        else
                        {
                            // When the peer closes, any unfinished text longer than one character
                            // is processed as it is.
                            if (stateObj.SB.Length > 1)
                            {
                                this._response = stateObj.SB.ToString();
                                PushText("[RECV]", TxtType.SYS);
                                PushText(_response, TxtType.SYS);
                            }
                        }
                        if (!String.IsNullOrEmpty(_response))
                        {
                            this.ProcessResponse();
                        }
                        if (data == 0)
                        {
                            PushText("rtsp disconnected", TxtType.SYS);
                            NotifyDisconnect();
                            return;
                        }
                        // The next receive is posted only after ProcessResponse returns. Replies
                        // sent while handling a message therefore finish before more input is read.
                        client.BeginReceive(stateObj.Buffer, 0, _bufferSize, System.Net.Sockets.SocketFlags.None,
                                            this.rtspRecvCallback, stateObj);
                    }
                }
            }
            catch (Exception e)
            {
                this.PushText(e.ToString(), TxtType.ERROR);
            }
        }
        /// <summary>
        /// Length of the whole messages at the start of text: each ends after its blank line and
        /// the Content-Length characters of body that follow it. The rest is a message still
        /// arriving.
        /// </summary>
        private static int CompleteLength(String text)
        {
            // For example, a blank line at index 24 with "Content-Length: 10" in the header needs
            // 38 characters before the message counts as whole, and end then moves to 38. A
            // Content-Length that is missing or fails to parse counts as 0.
            int end = 0;
            while (true)
            {
                int blank = text.IndexOf("\r\n\r\n", end, StringComparison.Ordinal);
                if (blank < 0)
                    return end;
                UInt16 length = 0;
                foreach (String line in text.Substring(end, blank - end).Split('\n'))
                {
                    if (line.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase))
                        UInt16.TryParse(line.Substring(15), out length);
                }
                if (blank + 4 + length > text.Length)
                    return end;
                end = blank + 4 + length;
            }
        }
        /// <summary>
        /// EndConnect errors are logged, and the outcome is then judged by client.Connected. A
        /// failed socket is closed, and it is reported as a disconnect only if some attempt has
        /// connected since StartCommunication.
        /// </summary>
        private void rtspClientCallback(IAsyncResult ar)
        {
            try
            {
                System.Net.Sockets.Socket client = ar.AsyncState as System.Net.Sockets.Socket;
                if (client != null)
                {
                    try
                    {
                        client.EndConnect(ar);
                    }
                    catch (System.Net.Sockets.SocketException ex)
                    {
                        this.PushText(ex.ToString(), TxtType.ERROR);
                    }
                    if (client.Connected)
                    {
                        System.Net.EndPoint ep = client.RemoteEndPoint;
                        _connectedOnce = true;
                        if (ep == null)
                        {
                            this.PushText("rtspcallback: null endpoint", TxtType.SYS);
                        }
                        else
                        {
                            this.PushText(String.Format("Socket connected to {0}", ep.ToString()), TxtType.SYS);
                        }
                        if (!this._inited)
                        {
                            this._inited = true;
                            this._client = client;
                            this.Recv(client);
                        }
                    }
                    else
                    {
                        // never received connected status
                        if (!_connectedOnce)
                        {
                            PushText("client.Connected == false", TxtType.SYS);
                        }
                        else
                        {
                            PushText("rtsp disconnected", TxtType.SYS);
                            NotifyDisconnect();
                        }
                        client.Close();
                    }
                }
            }
            catch (Exception ex)
            {
                this.PushText(ex.ToString(), TxtType.ERROR);
            }
        }
        /// <summary>
        /// Finishes an asynchronous send and logs the socket's send buffer size; failures are
        /// reported as ERROR text.
        /// </summary>
        private void rtspSendCallback(IAsyncResult ar)
        {
            try
            {
                System.Net.Sockets.Socket client = ar.AsyncState as System.Net.Sockets.Socket;
                if (client != null)
                {
                    client.EndSend(ar);
                    this.PushText("send ok, sendbuffersize: " + client.SendBufferSize.ToString(), TxtType.SYS);
                }
            }
            catch (Exception e)
            {
                this.PushText(e.ToString(), TxtType.ERROR);
            }
        }
        private void Send(String data)
        {
            Send(_client, data);
        }
        /// <summary>
        /// Waits 10 ms and then begins an asynchronous send of the ASCII bytes. With no socket,
        /// before a connect or after StopCommunication, only "[SEND]" is logged.
        /// </summary>
        private void Send(System.Net.Sockets.Socket client, String data)
        {
            System.Threading.Thread.Sleep(10);
            PushText("[SEND]", TxtType.SYS);
            if (client != null)
            {
                try
                {
                    this.PushText(data, TxtType.TCP_SEND);
                    Byte[] bytes = Encoding.ASCII.GetBytes(data);
                    client.BeginSend(bytes, 0, bytes.Length, System.Net.Sockets.SocketFlags.None, this.rtspSendCallback, client);
                }
                catch (Exception ex)
                {
                    this.PushText(ex.ToString(), TxtType.ERROR);
                }
            }
        }
        /// <summary>
        /// Setting _playing and the time opens the window in which a SET_PARAMETER TEARDOWN is
        /// acted on, more than 5 seconds after this point.
        /// </summary>
        private void SendPlayCmd(int c)
        {
            _playing = true;
            _lastPlayTime = DateTime.Now;
            string res = String.Format("PLAY rtsp://{0}/wfd1.0/streamid=0 RTSP/1.0\r\nCSeq: {1}\r\nSession: {2}\r\n\r\n", _rtspAddr.ToString(), c, _session);
            Send(res);
        }
        private void SendSetupCmd(int c)
        {
            string res = String.Format("SETUP rtsp://{0}/wfd1.0/streamid=0 RTSP/1.0\r\nCSeq: {1}\r\nTransport: RTP/AVP/UDP;unicast;client_port={2}\r\n\r\n", _rtspAddr.ToString(), c, _udpPort1);
            Send(res);
            // Setting this after the send is enough, because the reply is read only after the
            // current ProcessData call returns.
            _setupCseq = c;
        }
        private void SendTEARDOWN()
        {

        }
        /// <summary>
        /// Clears _playing and _inited and begins an IPv4 TCP connect to the stored peer; the
        /// result arrives in rtspClientCallback. A null _rtspAddr makes the endpoint throw, and the
        /// exception is logged.
        /// </summary>
        private void SetupRTSPConnection()
        {
            try
            {
                _playing = false;
                _inited = false;
                System.Net.IPEndPoint endpoint = new System.Net.IPEndPoint(_rtspAddr, _rtspPort);
                System.Net.Sockets.Socket client = new System.Net.Sockets.Socket(System.Net.Sockets.AddressFamily.InterNetwork, System.Net.Sockets.SocketType.Stream, System.Net.Sockets.ProtocolType.Tcp);

                this.PushText(String.Format("Begin connect to {0}...", endpoint.ToString()), TxtType.SYS);

                client.BeginConnect(endpoint, this.rtspClientCallback, client);
            }
            catch (Exception e)
            {
                this.PushText(e.ToString(), TxtType.ERROR);
            }
        }
        /// <summary>
        /// Resets the flags, creates the retry timer and stores the peer. It begins the connect
        /// only when the port is above 0 and the address is set, and it then searches for a free
        /// local RTP port whether or not a connect began.
        /// </summary>
        public void StartCommunication(System.Net.IPAddress ipaddr, UInt16 port)
        {
            _wfd_uibc_setting = false;
            _exiting = false;
            _connectedOnce = false;

            this._timer = new DispatcherTimer();
            this._timer.Interval = TimeSpan.FromSeconds(3);
            this._timer.Tick += this._timer_Tick;

            this._rtspAddr = ipaddr;
            this._rtspPort = port;
            _udpPort1 = 24030;
            try
            {
                if (this._rtspPort > 0 && this._rtspAddr != null)
                {
                    PushText(String.Format("Infos from microsoft api: ip({0}), port({1})", this._rtspAddr.ToString(), this._rtspPort), TxtType.SYS);
                    SetupRTSPConnection();
                }

                // For example, if 24030 has a UDP listener and 24031 has a TCP listener, the loop
                // settles on 24032 and reports it.
                while (true)
                {
                    bool should_retry = false;

                    System.Net.IPEndPoint[] endPoints = System.Net.NetworkInformation.IPGlobalProperties.GetIPGlobalProperties().GetActiveUdpListeners();
                    if (endPoints.Any(p => p.Port == _udpPort1))
                    {
                        should_retry = true;
                        _udpPort1++;
                    }
                    else
                    {
                        System.Net.IPEndPoint[] tcpEndPoints = System.Net.NetworkInformation.IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners();
                        if (tcpEndPoints.Any(p => p.Port == _udpPort1))
                        {
                            should_retry = true;
                            _udpPort1++;
                        }
                        else
                        {
                            should_retry = false;
                            PushText(String.Format("use port: {0}", _udpPort1), TxtType.SYS);
                        }
                    }

                    if (should_retry == false)
                        break;
                }                
            }
            catch (Exception e)
            {
                this.PushText(e.ToString(), TxtType.ERROR);
            }
        }

        /// <summary>
        /// Sets _exiting first, so PushText goes quiet and a pending receive callback returns, then
        /// disconnects, closes and releases _client.
        /// </summary>
        public void StopCommunication()
        {
            _exiting = true;
            _playing = false;
            try
            {
                if (this._client != null)
                {
                    if (this._client.Connected)
                    {
                        this._client.Disconnect(false);
                    }
                    this._client.Close();
                    this._client = null;
                }
            }
            catch (Exception e)
            {
                this.PushText(e.ToString(), TxtType.ERROR);
            }
        }
        /// <summary>
        /// Takes the first line that contains "Session" and has text after a ':' or ';', and
        /// returns the trimmed value that follows the first separator; it returns an empty string
        /// if no such line exists.
        /// </summary>
        private String TryParseSession(String[] lines)
        {
            String session = String.Empty;
            foreach (String line in lines)
            {
                if (line.Contains("Session"))
                {
                    char[] separater = new char[2];
                    separater[0] = ':';
                    separater[1] = ';';
                    var parts = line.Split(separater);
                    if (parts.Length > 1)
                    {
                        session = parts[1].Trim();
                        break;
                    }
                }
            }

            return session;
        }
    }
}
