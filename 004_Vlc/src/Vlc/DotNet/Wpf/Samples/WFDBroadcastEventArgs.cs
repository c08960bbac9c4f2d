/*
 * Carries one event from WFDBroadcast to its handler: an event type and a text message, plus RTSP
 * connection data.
 */
namespace Vlc.DotNet.Wpf.Samples
{
    using System;
    using System.Net;

    public class WFDBroadcastEventArgs : EventArgs
    {

        public _WFDEventType WFDEventType;
        public string WFDEventMsg;

        /// <summary>
        /// Filled only for TriggerRTSP events; other events leave them at their defaults.
        /// </summary>
        public IntPtr SessionHandle;
        public ushort RtspPort;
        public IPAddress RtspAddr;

        public WFDBroadcastEventArgs(_WFDEventType type, string msg)
        {
            this.WFDEventType = type;
            this.WFDEventMsg = msg;
        }  

        public enum _WFDEventType
        {
            Info,
            TriggerRTSP,
            Error,
            ShowKeypad,
            HideKeypad,
            TriggerDisconnect,
            Provision,
            NeedRestart,
            Reconnect,
            Fail,
            Disconnected,
            initFail,
            Ready
        }
    }
}
