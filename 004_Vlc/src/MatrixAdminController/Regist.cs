/*
 * Defines an argument type that carries a raw window message (id, wParam, lParam). Also defines a
 * helper that attaches a caller's handler to a message receiver created for a given window class
 * and caption.
 */
using System;
using System.Windows;

namespace MatrixAdminController
{
	public class MessageEventArgs: EventArgs
	{
		public MessageEventArgs(uint message, UIntPtr wparam, IntPtr lparam)
		{
			Message = message;
			wParam = wparam;
			lParam = lparam;
		}

		public uint Message { get; set; }
		public UIntPtr wParam { get; set; }
		public IntPtr lParam { get; set; }
    }

    class Regist
    {
        #region Windows API

        public const string MATRIX_CLASS_NAME = "ZaldaRenPlayer";
        public const string MATRIX_CAPTION_NAME = "ZaldaRenPlayer";
        public const int WM_COPYDATA = 0x4A;
        [System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = true)]
        public static extern IntPtr ChangeWindowMessageFilter(uint message, uint dwFlag);
        private MessageReceiver receiver;

        public void RegistFormMessage(EventHandler<MessageEventArgs> WndProcHandler,
            string className = MATRIX_CLASS_NAME, string captionName = MATRIX_CAPTION_NAME)
        {
            // Each call creates a new receiver and replaces the stored reference, so the handler
            // is subscribed only to the newest receiver.
            receiver = new MessageReceiver(className, captionName);
            receiver.WndProc += WndProcHandler;
        }
        #endregion
    }
}
