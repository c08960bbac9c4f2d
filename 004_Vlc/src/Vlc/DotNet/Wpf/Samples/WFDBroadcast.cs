/*
 * Runs this machine as a Wi-Fi Display sink through MiracastLib native calls and turns each native
 * notification into WFDBroadcastEventArgs for one handler supplied at construction. Start
 * registers OnSinkNotification with WFDDisplaySinkStart. The native side then calls it for
 * provisioning, reconnect, connect-complete, failure and disconnect, and the handler answers by
 * writing into the result buffer it is given. Session handles from each notification build up in a
 * list that CloseSessions drains. Profiles learned on connect are kept by group ID and sent back
 * to native code as a persisted group list after each new profile and each restart.
 */
namespace Vlc.DotNet.Wpf.Samples
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Net;
    using System.Runtime.InteropServices;
    using System.Text;
    using MiracastLib;
    using System.Windows.Threading;

    /// <summary>
    /// An instance must outlive the running sink, because its field holds the delegate that native
    /// code calls back into.
    /// </summary>
    public class WFDBroadcast
    {
        #region static method
        /// <summary>
        /// Writes to the debugger output stream, so the main steps can be traced even when no event
        /// handler is attached.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "OutputDebugString")]
        public static extern void OutputDebugString(string str);
        #endregion

        #region fields
        private const bool _x64 = true;

        //WFD callback
        private Class1.WFDDisplaySinkStartCallback _miracastCallback;

        /// <summary>
        /// global event
        /// </summary>
        private WFDBroadcastEventHandler _eventHandler;

        //for reconnect,MAC WPS May be need it. win 8 is useless for persistent of win 8 and later
        private Dictionary<Class1.DOT11_WFD_GROUP_ID, WFDBroadcastProfile> _dicProfile;

        //for notify existing session, release resource when restart or exit
        private List<IntPtr> _sessions = new List<IntPtr>();

        //triger event&process
        private IntPtr _lastSession = IntPtr.Zero;

        /// <summary>
        /// Set by whatever handles the ShowKeypad event. ChooseLocalConfigMethodFromLocalSupported
        /// clears it and then polls it once a second, and the keypad branch of OnSinkNotification
        /// copies its ASCII bytes into the provisioning result.
        /// </summary>
        public string PassForKeypad = string.Empty;

        private string _keyDevAddr = "deviceAddress";
        private string _keySSID = "SSID";

        /// <summary>
        /// One-shot timer, because its tick stops it. After one second it stops the sink and arms
        /// _startTimer, which is the first half of a delayed restart.
        /// </summary>
        private DispatcherTimer _timer;
        /// <summary>
        /// One-shot timer that starts the sink again five seconds after _timer stopped it.
        /// </summary>
        private DispatcherTimer _startTimer;
        #endregion

        #region .ctor
        /// <summary>
        /// Initializes a new instance of the <see cref="WFDBroadcast"/> class.
        /// </summary>
        /// <param name="eventHandler">The event handler.</param>
        public WFDBroadcast(WFDBroadcastEventHandler eventHandler)
        {
            // The delegate is kept in a field so the garbage collector does not reclaim it while
            // native code still holds it as a callback.
            _miracastCallback = new Class1.WFDDisplaySinkStartCallback(OnSinkNotification);
            _eventHandler = eventHandler;
            _dicProfile = new Dictionary<Class1.DOT11_WFD_GROUP_ID, WFDBroadcastProfile>();

            // DispatcherTimer ticks run on the dispatcher of the thread that constructs this
            // object, not on the native callback thread.
            _timer = new DispatcherTimer();
            _timer.Tick += _timer_Tick;
            _timer.Interval = TimeSpan.FromSeconds(1);

            _startTimer = new DispatcherTimer();
            _startTimer.Tick += _startTimer_Tick;
            _startTimer.Interval = TimeSpan.FromSeconds(5);
        }

        /// <summary>
        /// The timer stops itself first, so Start runs once per arming. UpdatePersistentGroupIdList
        /// then sends the saved group IDs to the freshly started sink.
        /// </summary>
        private void _startTimer_Tick(object sender, EventArgs e)
        {
            _startTimer.Stop();
            Start();
            UpdatePersistentGroupIdList();
        }

        /// <summary>
        /// Stops the sink and then arms _startTimer, which leaves a five-second gap before Start is
        /// called again.
        /// </summary>
        private void _timer_Tick(object sender, EventArgs e)
        {
            _timer.Stop();
            PushText("restart...", WFDBroadcastEventArgs._WFDEventType.Info);
            WFDBroadcast.OutputDebugString("restart..._timer_Tick");

            var ret = Class1.WFDDisplaySinkStop();
            PushText("WFDDisplaySinkStop, ret: " + ret, WFDBroadcastEventArgs._WFDEventType.Info);

            _startTimer.Start();
        }

        private string _myProfile = "<?xml version=\"1.0\"?>" +
            "<WFDProfile xmlns=\"http://www.microsoft.com/networking/WiFiDirect/profile/v1\">" +
            "<groupName>DIRECT-SAMPLE-RECEIVER</groupName><groupID>" +
            "<deviceAddress>02:00:00:00:00:01</deviceAddress>" +
            "<SSID>DIRECT-SAMPLE-RECEIVER</SSID>" +
            "</groupID></WFDProfile>";
        #endregion

        #region utility
        /// <summary>
        /// Native callback. A zero notification pointer is ignored. Any exception thrown while
        /// handling it becomes an Error event. Because notify is a managed copy, the only way to
        /// answer native code is by writing into ptrNotificationResult. Each case reads only the
        /// info member that matches notify.type and records that member's session handle for
        /// CloseSessions.
        /// </summary>
        private int OnSinkNotification(IntPtr Context, IntPtr ptrNotification, IntPtr ptrNotificationResult)
        {
            if (ptrNotification != IntPtr.Zero)
            {
                // Copies the native notification into a managed struct; changing this copy has no
                // effect on the native side.
                var notify = (Class1.WFD_DISPLAY_SINK_NOTIFICATION)Marshal.PtrToStructure(ptrNotification, typeof(Class1.WFD_DISPLAY_SINK_NOTIFICATION));

                try
                {
                    switch (notify.type)
                    {
                        //connect/reconnect provision-> request -> write ptrNotificationResult(set type to ProvisioningRequestNotification) as response
                        case Class1.WFD_DISPLAY_SINK_NOTIFICATION_TYPE.ProvisioningRequestNotification:
                            {
                                // With no result buffer, the request is not answered, but the
                                // session handle below is still recorded.
                                if (ptrNotificationResult != IntPtr.Zero)
                                {
                                    WFDBroadcast.OutputDebugString("ProvisioningRequestNotification");

                                    // Reads the buffer's current contents first, so any field not
                                    // set here keeps its native value when the struct is written
                                    // back.
                                    var notifyRet = (Class1.WFD_DISPLAY_SINK_NOTIFICATION_RESULT)Marshal.PtrToStructure(ptrNotificationResult, typeof(Class1.WFD_DISPLAY_SINK_NOTIFICATION_RESULT));

                                    // The Provision event goes out before the config method is
                                    // chosen, and choosing it can block for up to about a minute
                                    // in the keypad case.
                                    PushText("", WFDBroadcastEventArgs._WFDEventType.Provision);
                                    PushText("Callback Notificatioion: provision request, session: " + notify.ProvisioningRequestInfo.hSessionHandle, WFDBroadcastEventArgs._WFDEventType.Info);

                                    notifyRet.type = Class1.WFD_DISPLAY_SINK_NOTIFICATION_TYPE.ProvisioningRequestNotification;
                                    // The header length of 24 matches the 24 result bytes dumped
                                    // to the log in each branch below.
                                    notifyRet.Header.Length = 24;
                                    notifyRet.Header.Type = 1;
                                    notifyRet.Header.Revision = 1;
                                    // This may show the keypad and sleep on this callback thread
                                    // until a PIN arrives or the wait runs out.
                                    notifyRet.ProvisioningData.ConfigMethod = ChooseLocalConfigMethodFromLocalSupported(notify.ProvisioningRequestInfo.PossibleConfigMethods);
                                    
                                    if (notifyRet.ProvisioningData.ConfigMethod == Class1.DOT11_WPS_CONFIG_METHOD.DOT11_WPS_CONFIG_METHOD_PUSHBUTTON)
                                    {
                                        PushText("Connecting with auto pushbutton\n", WFDBroadcastEventArgs._WFDEventType.Info);

                                        // The push-button answer writes only the struct; no
                                        // passkey bytes follow.
                                        Marshal.StructureToPtr(notifyRet, ptrNotificationResult, true);

                                        var sB = "";
                                        // Hex dump of the first 24 result bytes in rows of eight:
                                        // a newline follows i = 7, 15 and 23.
                                        for (int i = 0; i < 24; i++)
                                        {
                                            sB += string.Format("{0:x2} ", Marshal.ReadByte(ptrNotificationResult + i));
                                            if (i % 8 == 7)
                                            {
                                                sB += "\n";
                                            }
                                        }
                                        PushText(sB, WFDBroadcastEventArgs._WFDEventType.Info);
                                    }

                                    if (notifyRet.ProvisioningData.ConfigMethod == Class1.DOT11_WPS_CONFIG_METHOD.DOT11_WPS_CONFIG_METHOD_DISPLAY)
                                    {
                                        // Display method: a fixed eight-character ASCII passkey,
                                        // with uPassKeyLength set to 8 to match it.
                                        var pass = "00000000";
                                        PushText(string.Format("Connecting with display: {0}", pass), WFDBroadcastEventArgs._WFDEventType.Info);
                                        notifyRet.ProvisioningData.uPassKeyLength = 8;
                                        var bytes = Encoding.ASCII.GetBytes(pass);
                                        var sPass = "";
                                        for (int i = 0; i < bytes.Length; i++)
                                        {
                                            sPass += string.Format("{0:x2} ", bytes[i]);
                                        }
                                        PushText("pass: " + sPass, WFDBroadcastEventArgs._WFDEventType.Info);

                                        // The struct is written first and the passkey bytes are
                                        // copied to offset 16 afterwards; the reverse order would
                                        // let StructureToPtr overwrite them wherever the struct
                                        // covers that range.
                                        Marshal.StructureToPtr(notifyRet, ptrNotificationResult, false);

                                        Marshal.Copy(bytes, 0, ptrNotificationResult + 16, bytes.Length);

                                        var sB = "";
                                        for (int i = 0; i < 24; i++)
                                        {
                                            sB += string.Format("{0:x2} ", Marshal.ReadByte(ptrNotificationResult + i));
                                            if (i % 8 == 7)
                                            {
                                                sB += "\n";
                                            }
                                        }
                                        PushText(sB, WFDBroadcastEventArgs._WFDEventType.Info);
                                    }     
                                    
                                    // Keypad method: when the wait ended with PassForKeypad still
                                    // empty, nothing is written back and the buffer keeps whatever
                                    // native code put there.
                                    if (notifyRet.ProvisioningData.ConfigMethod == Class1.DOT11_WPS_CONFIG_METHOD.DOT11_WPS_CONFIG_METHOD_KEYPAD) 
                                    {
                                        PushText(string.Format("Connecting with DOT11_WPS_CONFIG_METHOD_KEYPAD: {0}", PassForKeypad), WFDBroadcastEventArgs._WFDEventType.Info);

                                        if (!string.IsNullOrEmpty(PassForKeypad))
                                        {
                                            var bytes = Encoding.ASCII.GetBytes(PassForKeypad);
                                            var sPass = "";
                                            for (int i = 0; i < bytes.Length; i++)
                                            {
                                                sPass += string.Format("{0:x2} ", bytes[i]);
                                            }
                                            PushText("pass: " + sPass, WFDBroadcastEventArgs._WFDEventType.Info);

                                            // The length comes from the byte count of the PIN,
                                            // e.g. an eight-digit PIN gives 8. The bytes then go
                                            // to offset 16, the same place as in the display
                                            // branch.
                                            notifyRet.ProvisioningData.uPassKeyLength = (uint)bytes.Length;
                                            Marshal.StructureToPtr(notifyRet, ptrNotificationResult, false);
                                            Marshal.Copy(bytes, 0, ptrNotificationResult + 16, bytes.Length);

                                            var sB = "";
                                            for (int i = 0; i < 24; i++)
                                            {
                                                sB += string.Format("{0:x2} ", Marshal.ReadByte(ptrNotificationResult + i));
                                                if (i % 8 == 7)
                                                {
                                                    sB += "\n";
                                                }
                                            }
                                            PushText(sB, WFDBroadcastEventArgs._WFDEventType.Info);
                                        }
                                    }
                                }

                                // new session, save this for later close
                                if (!_sessions.Contains(notify.ProvisioningRequestInfo.hSessionHandle))
                                {
                                    // Each handle is stored once, thanks to the Contains check, so
                                    // CloseSessions closes it a single time.
                                    _sessions.Add(notify.ProvisioningRequestInfo.hSessionHandle);
                                }
                            }
                            break;
                        //reconnect
                        case Class1.WFD_DISPLAY_SINK_NOTIFICATION_TYPE.ReconnectRequestNotification:
                            {
                                // Reconnect is answered only if a ConnectCompleteNotification
                                // earlier in this process stored a profile under the same group
                                // ID, because _dicProfile lives only in memory.
                                WFDBroadcast.OutputDebugString("ReconnectRequestNotification");
                                PushText("Callback Notification: reconnect request, session: " + notify.ReconnectRequestInfo.hSessionHandle, WFDBroadcastEventArgs._WFDEventType.Info);
                                
                                WFDBroadcastProfile profile;
                                if (!_dicProfile.TryGetValue(notify.ReconnectRequestInfo.GroupID, out profile))
                                {
                                    // With no stored profile, the result buffer is left untouched.
                                    PushText("Reconnection: No data in record", WFDBroadcastEventArgs._WFDEventType.Info);
                                }
                                else
                                {
                                    PushText("Reconnection: data in record", WFDBroadcastEventArgs._WFDEventType.Info);

                                    if (ptrNotificationResult != IntPtr.Zero)
                                    {
                                        var notifyRet = (Class1.WFD_DISPLAY_SINK_NOTIFICATION_RESULT)Marshal.PtrToStructure(ptrNotificationResult, typeof(Class1.WFD_DISPLAY_SINK_NOTIFICATION_RESULT));

                                            // The profile is passed as null-terminated UTF-16 in
                                            // unmanaged memory that this code never frees.
                                            var bytes = Encoding.Unicode.GetBytes(profile.Profile + "\0");
                                            // The allocation is sized to the UTF-16 bytes
                                            // including the terminator, e.g. a 10-character
                                            // profile takes 22 bytes. The pointer is stored in
                                            // ReconnectData.strProfile before the struct is
                                            // written back.
                                            notifyRet.ReconnectData.strProfile = System.Runtime.InteropServices.Marshal.AllocHGlobal(bytes.Length);
                                            System.Runtime.InteropServices.Marshal.Copy(bytes, 0, notifyRet.ReconnectData.strProfile, bytes.Length);

                                        // Here the header Type is the reconnect notification type
                                        // cast to a byte, while the provisioning reply sets it to
                                        // 1.
                                        notifyRet.Header.Revision = 1;
                                        notifyRet.type = Class1.WFD_DISPLAY_SINK_NOTIFICATION_TYPE.ReconnectRequestNotification;
                                        notifyRet.Header.Type = (byte)Class1.WFD_DISPLAY_SINK_NOTIFICATION_TYPE.ReconnectRequestNotification;
                                        notifyRet.Header.Length = 24;
                                        Marshal.StructureToPtr(notifyRet, ptrNotificationResult, false);
                                    }
                                }

                                // new session, save this for later close
                                if (!_sessions.Contains(notify.ReconnectRequestInfo.hSessionHandle))
                                {
                                    // The reconnect session is recorded whether or not a profile
                                    // was found.
                                    _sessions.Add(notify.ReconnectRequestInfo.hSessionHandle);
                                }

                                // The Reconnect event is raised in both outcomes of the lookup.
                                PushText("", WFDBroadcastEventArgs._WFDEventType.Reconnect);
                            }
                            break;
                        case Class1.WFD_DISPLAY_SINK_NOTIFICATION_TYPE.ConnectCompleteNotification:
                            {
                                WFDBroadcast.OutputDebugString("ConnectCompleteNotification");
                                PushText("Callback Notification: connect complete, session: " + notify.ConnectCompleteInfo.hSessionHandle, WFDBroadcastEventArgs._WFDEventType.Info);
                                
                                // Must be set before NotifySetupRtspCommunication, which hands
                                // this handle to the handler and then resets it to zero.
                                _lastSession = notify.ConnectCompleteInfo.hSessionHandle;  // save session
                                if (notify.ConnectCompleteInfo.strProfile == IntPtr.Zero)
                                {
                                    PushText("...pNotification->ConnectCompleteInfo.strProfile == null", WFDBroadcastEventArgs._WFDEventType.Info);
                                }
                                else
                                {
                                    // Reads a null-terminated UTF-16 string from native memory.
                                    var str = Marshal.PtrToStringUni(notify.ConnectCompleteInfo.strProfile);

                                    try
                                    {
                                        // The constructor parses the XML. Malformed text throws,
                                        // the throw is caught just below, and the IP, port and
                                        // TriggerRTSP steps still run.
                                        var wfdProfile = new WFDBroadcastProfile(str);

                                        if (!wfdProfile.Valid)
                                        {
                                            PushText("profile not valid\n" + str, WFDBroadcastEventArgs._WFDEventType.Info);
                                        }
                                        else
                                        {
                                            // A valid profile replaces any entry under the same
                                            // group ID, and then the whole dictionary is sent to
                                            // native code as the persisted list.
                                            if (!_dicProfile.ContainsValue(wfdProfile))
                                            {
                                                if (_dicProfile.ContainsKey(notify.ConnectCompleteInfo.GroupID))
                                                {
                                                    _dicProfile.Remove(notify.ConnectCompleteInfo.GroupID);
                                                }
                                                _dicProfile.Add(notify.ConnectCompleteInfo.GroupID, wfdProfile);

                                                UpdatePersistentGroupIdList();
                                            }
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        PushText(ex.ToString(), WFDBroadcastEventArgs._WFDEventType.Error);
                                    }
                                }

                                // Four bytes at fixed offset 292 of the raw notification are read
                                // directly instead of through the marshalled struct.
                                var ipBytes = new byte[4];
                                for (int i = 0; i < ipBytes.Length; ++i)
                                {
                                    ipBytes[i] = Marshal.ReadByte(ptrNotification, 292 + i);
                                }

                                var port = notify.ConnectCompleteInfo.uRTSPPort;
                                // IPAddress(byte[]) with four bytes builds an IPv4 address with
                                // the first byte as the first octet.
                                var ipAddress = new IPAddress(ipBytes);

                                PushText("Remote IP: " + ipAddress.ToString(), WFDBroadcastEventArgs._WFDEventType.Info);
                                PushText("RTSP Port: " + port.ToString(), WFDBroadcastEventArgs._WFDEventType.Info);

                                // Raises TriggerRTSP with this address, port and the saved session
                                // handle.
                                NotifySetupRtspCommunication(ipAddress, port);

                                // new session, save this for later close
                                if (!_sessions.Contains(notify.ConnectCompleteInfo.hSessionHandle))
                                {
                                    _sessions.Add(notify.ConnectCompleteInfo.hSessionHandle);
                                }
                            }
                            break;
                        // A failed connect records its handle and then closes every tracked
                        // session. That raises NeedRestart if any were open and is followed by
                        // Fail.
                        case Class1.WFD_DISPLAY_SINK_NOTIFICATION_TYPE.ConnectFailedNotification:
                            {
                                WFDBroadcast.OutputDebugString("ConnectFailedNotification");
                                PushText("Callback Notification: connect failed, session: " + notify.ConnectFailedInfo.hSessionHandle, WFDBroadcastEventArgs._WFDEventType.Info);
                                PushText("error: " + notify.ConnectFailedInfo.dwError, WFDBroadcastEventArgs._WFDEventType.Info);

                                // new session, save this for later close
                                if (!_sessions.Contains(notify.ConnectFailedInfo.hSessionHandle))
                                {
                                    _sessions.Add(notify.ConnectFailedInfo.hSessionHandle);
                                }

                                CloseSessions();

                                PushText("", WFDBroadcastEventArgs._WFDEventType.Fail);
                            }
                            break;
                        case Class1.WFD_DISPLAY_SINK_NOTIFICATION_TYPE.DisconnectedNotification:
                            {
                                WFDBroadcast.OutputDebugString("DisconnectedNotification");

                                // TriggerDisconnect is raised before the sessions are closed and
                                // before Disconnected is raised.
                                NotifyDisconnect();

                                PushText("Callback Notification: disconnected, session: " + notify.DisconnectedInfo.hSessionHandle, WFDBroadcastEventArgs._WFDEventType.Info);

                                // new session, save this for later close
                                if (!_sessions.Contains(notify.DisconnectedInfo.hSessionHandle))
                                {
                                    _sessions.Add(notify.DisconnectedInfo.hSessionHandle);
                                }

                                CloseSessions();

                                PushText("", WFDBroadcastEventArgs._WFDEventType.Disconnected);
                            }
                            break;
                        default:
                            {
                                // Other notification types are only logged, and the result buffer
                                // is not touched.
                                PushText("Callback Notification: default", WFDBroadcastEventArgs._WFDEventType.Info);
                            }
                            break;
                    }
                }
                catch (Exception ex)
                {
                    PushText(ex.ToString(), WFDBroadcastEventArgs._WFDEventType.Error);
                }
            }

            // The return value is 0 for every path, including ignored and failed notifications.
            return 0;
        }

        /// <summary>
        /// Picks the method to answer with. Order of precedence is push button by default, then
        /// keypad, then display, which wins whenever the peer offers it; the keypad is then not
        /// shown.
        /// </summary>
        private Class1.DOT11_WPS_CONFIG_METHOD ChooseLocalConfigMethodFromLocalSupported(Class1.DOT11_WPS_CONFIG_METHOD p)
        {
            // The value stays 0 only if an exception occurs before the default is chosen below.
            Class1.DOT11_WPS_CONFIG_METHOD ret = 0;
            try
            {
                bool display, pushButton, keyPad;
                display = pushButton = keyPad = false;
                PushText("PossibleConfigMethods: " + p.ToString(), WFDBroadcastEventArgs._WFDEventType.Info);
                if ((p & Class1.DOT11_WPS_CONFIG_METHOD.DOT11_WPS_CONFIG_METHOD_DISPLAY) != 0)
                {
                    display = true;
                }

                if ((p & Class1.DOT11_WPS_CONFIG_METHOD.DOT11_WPS_CONFIG_METHOD_PUSHBUTTON) != 0)
                {
                    pushButton = true;
                }

                if ((p & Class1.DOT11_WPS_CONFIG_METHOD.DOT11_WPS_CONFIG_METHOD_KEYPAD) != 0)
                {
                    keyPad = true;
                }

                PushText("DOT11_WPS_CONFIG_METHOD_DISPLAY(0x0008): " + display, WFDBroadcastEventArgs._WFDEventType.Info);
                PushText("DOT11_WPS_CONFIG_METHOD_PUSHBUTTON(0x0080): " + pushButton, WFDBroadcastEventArgs._WFDEventType.Info);
                PushText("DOT11_WPS_CONFIG_METHOD_KEYPAD(0x0100): " + keyPad, WFDBroadcastEventArgs._WFDEventType.Info);
               

                // Worked cases: DISPLAY|KEYPAD gives display; KEYPAD alone gives keypad;
                // PUSHBUTTON alone or no flags gives push button.
                ret = Class1.DOT11_WPS_CONFIG_METHOD.DOT11_WPS_CONFIG_METHOD_PUSHBUTTON;
                if (keyPad && !display)
                {
                    ret = Class1.DOT11_WPS_CONFIG_METHOD.DOT11_WPS_CONFIG_METHOD_KEYPAD;
                    // Clearing it before ShowKeypad stops a PIN left over from an earlier
                    // provisioning from ending the wait at once.
                    PassForKeypad = string.Empty;
                    NotifyShowKeypad();
                    // Trace: tryCount starts at 60, so at most 60 one-second sleeps occur; at the
                    // 61st check it is 0 and the loop breaks. The loop also ends after any sleep
                    // once PassForKeypad is non-empty.
                    var tryCount = 60;//wait for 60 sec
                    do
                    {
                        if (tryCount-- <= 0)
                        {
                            break;
                        }
                        System.Threading.Thread.Sleep(1000);
                    }
                    while (string.IsNullOrEmpty(PassForKeypad));

                    // On timeout the keypad is hidden, but keypad is still returned, so the caller
                    // writes no PIN.
                    if (string.IsNullOrEmpty(PassForKeypad))
                    {
                        NotifyHideKeypad();
                    }

                }

                if (display)
                {
                    ret = Class1.DOT11_WPS_CONFIG_METHOD.DOT11_WPS_CONFIG_METHOD_DISPLAY;
                }
            }
            catch (Exception ex)
            {
                PushText(ex.ToString(), WFDBroadcastEventArgs._WFDEventType.Error);
            }

            return ret;
        }

        /// <summary>
        /// Closes each tracked handle through native code, raises NeedRestart once, and clears the
        /// list. With an empty list it does nothing and raises no event.
        /// </summary>
        public void CloseSessions()
        {
            if (_sessions.Count > 0)
            {
                foreach (var session in _sessions)
                {
                    WFDBroadcast.OutputDebugString("Close session.....");
                    PushText("Close session: " + session, WFDBroadcastEventArgs._WFDEventType.Info);
                    Class1.WFDDisplaySinkCloseSession(session);
                }
                PushText("", WFDBroadcastEventArgs._WFDEventType.NeedRestart);
                _sessions.Clear();
            }
        }

        /// <summary>
        /// Each Notify method, like PushText, does nothing when no handler was supplied.
        /// </summary>
        private void NotifyDisconnect()
        {
            if (_eventHandler != null)
            {
                var arg = new WFDBroadcastEventArgs(WFDBroadcastEventArgs._WFDEventType.TriggerDisconnect, string.Empty);

                _eventHandler(this, arg);
            }
        }

        private void NotifyHideKeypad()
        {
            if (_eventHandler != null)
            {
                var arg = new WFDBroadcastEventArgs(WFDBroadcastEventArgs._WFDEventType.HideKeypad, string.Empty);

                _eventHandler(this, arg);
            }
        }

        /// <summary>
        /// Hands the handle saved from ConnectComplete to the handler and resets it, so a later
        /// TriggerRTSP cannot carry a stale handle.
        /// </summary>
        private void NotifySetupRtspCommunication(IPAddress rtspAddr, UInt16 rtspPort)
        {
            if (_eventHandler != null)
            {
                var arg = new WFDBroadcastEventArgs(WFDBroadcastEventArgs._WFDEventType.TriggerRTSP, string.Empty);
                arg.RtspAddr = rtspAddr;
                arg.RtspPort = rtspPort;
                arg.SessionHandle = _lastSession;
                _lastSession = IntPtr.Zero;  // this is already saved, so set it to default

                _eventHandler(this, arg);
            }
        }

        private void NotifyShowKeypad()
        {
            if (_eventHandler != null)
            {
                var arg = new WFDBroadcastEventArgs(WFDBroadcastEventArgs._WFDEventType.ShowKeypad, string.Empty);

                _eventHandler(this, arg);
            }
        }

        /// <summary>
        /// Runs the handler synchronously on the calling thread, which inside OnSinkNotification is
        /// the native callback thread.
        /// </summary>
        private void PushText(string txt, WFDBroadcastEventArgs._WFDEventType type)
        {
            if (_eventHandler != null)
            {
                _eventHandler(this, new WFDBroadcastEventArgs(type, txt));
            }
        }

        /// <summary>
        /// Stops and restarts the sink without closing tracked sessions, then sends the saved group
        /// IDs to the new sink. Any exception becomes an Error event.
        /// </summary>
        public void Restart()
        {
            try
            {
                PushText("restart...", WFDBroadcastEventArgs._WFDEventType.Info);
                WFDBroadcast.OutputDebugString("restart.....");

                var ret = Class1.WFDDisplaySinkStop();
                PushText("WFDDisplaySinkStop, ret: " + ret, WFDBroadcastEventArgs._WFDEventType.Info);
                Start();
                UpdatePersistentGroupIdList();
            }
            catch (Exception ex)
            {
                WFDBroadcast.OutputDebugString("restart....error.");
                PushText(ex.ToString(), WFDBroadcastEventArgs._WFDEventType.Error);
            }
        }

        /// <summary>
        /// Registers _miracastCallback with category 7, subcategory 3, autoRTP false and a zero
        /// context. A return of 0 raises Ready; any other return, or an exception, raises initFail.
        /// </summary>
        public void Start()
        {
            try
            {
                PushText("Initializing...", WFDBroadcastEventArgs._WFDEventType.Info);
                WFDBroadcast.OutputDebugString("Initializing........");

                UInt16 deviceCategory = 7;
                UInt16 deviceSubCategory = 3;
                bool autoRTP = false;
                var ret = Class1.WFDDisplaySinkStart(deviceCategory, deviceSubCategory, autoRTP, IntPtr.Zero, _miracastCallback);
                PushText(string.Format("WFDDisplaySinkStart, input: {0}, {1}, {2}, ret: {3}", deviceCategory, deviceSubCategory, autoRTP, ret), WFDBroadcastEventArgs._WFDEventType.Info);
                if (ret == 0)
                {
                    PushText("", WFDBroadcastEventArgs._WFDEventType.Ready);
                }
                else
                {
                    PushText("", WFDBroadcastEventArgs._WFDEventType.initFail);
                }
            }
            catch (Exception ex)
            {
                PushText(ex.ToString(), WFDBroadcastEventArgs._WFDEventType.Error);
                PushText("", WFDBroadcastEventArgs._WFDEventType.initFail);
            }
        }

        /// <summary>
        /// Same as Restart but skips WFDDisplaySinkStop, so it is meant for a sink that is not
        /// running.
        /// </summary>
        public void RestartWithoutStop()
        {
            try
            {
                PushText("restart...", WFDBroadcastEventArgs._WFDEventType.Info);
                Start();
                UpdatePersistentGroupIdList();
            }
            catch (Exception ex)
            {
                PushText(ex.ToString(), WFDBroadcastEventArgs._WFDEventType.Error);
            }
        }

        /// <summary>
        /// Sessions are closed before the sink stops. The group-list block is freed only after
        /// WFDDisplaySinkStop has returned.
        /// </summary>
        public void Stop()
        {
            try
            {
                CloseSessions();

                var ret = Class1.WFDDisplaySinkStop();
                PushText("WFDDisplaySinkStop, ret: " + ret, WFDBroadcastEventArgs._WFDEventType.Info);
                if (_memory != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(_memory);
                    _memory = IntPtr.Zero;
                }
            }
            catch (Exception ex)
            {
                PushText(ex.ToString(), WFDBroadcastEventArgs._WFDEventType.Error);
            }
        }

        /// <summary>
        /// Unmanaged block of 44-byte group-ID entries, one per stored profile. It is replaced by
        /// each UpdatePersistentGroupIdList call and freed by Stop.
        /// </summary>
        private IntPtr _memory;
        /// <summary>
        /// update PersistentGroupIDList - for DOT11_WPS_CONFIG_METHOD_DISPLAY only
        /// </summary>
        private void UpdatePersistentGroupIdList()
        {
            // The previous block is always freed first. With an empty dictionary the pointer stays
            // zero and no native call is made.
            if (_memory != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(_memory);
                _memory = IntPtr.Zero;
            }

            var count = _dicProfile.Count;
            if (count > 0)
            {
                var index = 0;
                // E.g. three profiles give 132 bytes, with entry i starting at byte 44 * i.
                _memory = Marshal.AllocHGlobal(44 * count);
                foreach (var item in _dicProfile)
                {
                    var key = item.Key;
                    var wfdProfile = item.Value;
                    var bDevAddr = wfdProfile.DeviceAddress;
                    var ssid = wfdProfile.SSID;
                    var bytes = new byte[6];
                    // "aa:bb:cc:dd:ee:ff" parses to bytes aa bb cc dd ee ff; without a colon the
                    // six bytes stay as created. WFDBroadcastProfile accepts only addresses with
                    // six colon-separated parts, which keeps the indexing in range.
                    if (bDevAddr.Contains(':'))
                    {
                        var bytesStr = bDevAddr.Split(':');
                        bDevAddr = string.Empty;
                        for (int i = 0; i < 6; i++)
                        {
                            bytes[i] = Convert.ToByte(bytesStr[i], 16);
                        }
                    }

                    PushText("SSID: " + ssid, WFDBroadcastEventArgs._WFDEventType.Info);
                    var bSsid = Encoding.ASCII.GetBytes(ssid);

                    // The default struct is written over the entry first; then the address bytes
                    // and SSID bytes overwrite their parts of it.
                    var groupId = new Class1.DOT11_WFD_GROUP_ID();
                    var sTmp = "bDevAddr: ";
                    foreach (var b in bytes)
                    {
                        sTmp += string.Format("{0:x2} ", b);
                    }
                    PushText(sTmp, WFDBroadcastEventArgs._WFDEventType.Info);

                    sTmp = "bSsid: ";
                    foreach (var b in bSsid)
                    {
                        sTmp += string.Format("{0:x2} ", b);
                    }
                    PushText(sTmp, WFDBroadcastEventArgs._WFDEventType.Info);

                    // The length is the ASCII byte count, e.g. a 22-character SSID gives 22.
                    groupId.SSID.uSSIDLength = (UInt32)bSsid.Length;

                    // fDeleteOld true on freshly allocated, uninitialized memory. The address
                    // goes at byte 0 of the entry and the SSID at byte 12.
                    Marshal.StructureToPtr(groupId, _memory + 44 * index, true);
                    Marshal.Copy(bytes, 0, _memory + 44 * index, bytes.Length);
                    Marshal.Copy(bSsid, 0, _memory + 44 * index + 12, bSsid.Length);
                    index++;
                }

                var s = "";
                // Logs each entry as rows of 8, 4 and 32 bytes, split after bytes 7 and 11 so the
                // address and SSID parts are easy to see.
                for (index = 0; index < count; index++)
                {
                    for (int i = 0; i < 44; i++)
                    {
                        s += string.Format("{0:x2} ", Marshal.ReadByte(_memory + 44 * index + i));
                        if (i == 7)
                        {
                            s += "\n";
                        }
                        else if (i == 11)
                        {
                            s += "\n";
                        }
                    }
                    s += "\n";
                }
                PushText(s, WFDBroadcastEventArgs._WFDEventType.Info);

                // Passes the entry count and the block. The block stays allocated after the call
                // until the next update or Stop.
                var ret = Class1.WFDDisplaySinkSetPersistedGroupIDList((uint)count, _memory);
                PushText("WFDDisplaySinkSetPersistedGroupIDList, ret: " + ret, WFDBroadcastEventArgs._WFDEventType.Info);
            }
        }
        #endregion

        /// <summary>
        /// Signature of the single handler that receives every event this class raises.
        /// </summary>
        public delegate void WFDBroadcastEventHandler(object sender, WFDBroadcastEventArgs args);
    }
}
