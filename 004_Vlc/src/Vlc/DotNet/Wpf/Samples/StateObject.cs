using System;
using System.Text;

namespace Vlc.DotNet.Wpf.Samples
{
    /// <summary>
    /// Per-receive context handed to BeginReceive: the buffer for one read, the socket, and text
    /// gathered from it.
    /// </summary>
    public class StateObject
    {
        /// <summary>
        /// Must match RTSPCommunication._bufferSize, which is passed as the receive length for this
        /// buffer.
        /// </summary>
        public const int BufferSize = 2048;
        public byte[] Buffer = new byte[BufferSize];
        public System.Net.Sockets.Socket WorkSocket = null;
        public System.Text.StringBuilder SB = new System.Text.StringBuilder();
    }
}
