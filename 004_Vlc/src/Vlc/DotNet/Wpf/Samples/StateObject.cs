using System;
using System.Text;

namespace Vlc.DotNet.Wpf.Samples
{
    /// <summary>
    /// Receive context handed to BeginReceive for one connection: the buffer for one read, the
    /// socket, and the text of a message still arriving.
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
