using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace MatrixAdminController
{
    /// <summary>
    /// A hidden top-level window registered under its own class name and caption, so that other
    /// programs find it with FindWindow(class, caption) and their SendMessage and PostMessage
    /// arrive. Every message it receives is raised as WndProc. The window belongs to the thread
    /// that makes it, whose message loop (the WPF dispatcher's) delivers them.
    /// </summary>
    class MessageReceiver
    {
        private delegate IntPtr WndProcDelegate(IntPtr hWnd, uint msg, UIntPtr wParam, IntPtr lParam);

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WNDCLASSEX
        {
            public uint cbSize;
            public uint style;
            public WndProcDelegate lpfnWndProc;
            public int cbClsExtra;
            public int cbWndExtra;
            public IntPtr hInstance;
            public IntPtr hIcon;
            public IntPtr hCursor;
            public IntPtr hbrBackground;
            public string lpszMenuName;
            public string lpszClassName;
            public IntPtr hIconSm;
        }

        [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern ushort RegisterClassEx(ref WNDCLASSEX lpwcx);

        [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr CreateWindowEx(uint dwExStyle, string lpClassName, string lpWindowName, uint dwStyle,
            int x, int y, int nWidth, int nHeight, IntPtr hWndParent, IntPtr hMenu, IntPtr hInstance, IntPtr lpParam);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr DefWindowProc(IntPtr hWnd, uint msg, UIntPtr wParam, IntPtr lParam);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr GetModuleHandle(string lpModuleName);

        private const uint WM_NCDESTROY = 0x0082;

        /// <summary>
        /// Receivers whose window exists. Their callers need not keep them, so each is held here
        /// until its window's last message, WM_NCDESTROY.
        /// </summary>
        private static readonly HashSet<MessageReceiver> Alive = new HashSet<MessageReceiver>();

        /// <summary>
        /// The window class points at this delegate's thunk, which lives as long as the receiver.
        /// </summary>
        private readonly WndProcDelegate _wndProc;

        public event EventHandler<MessageEventArgs> WndProc;

        public MessageReceiver(string className, string caption)
        {
            _wndProc = OnWndProc;
            var windowClass = new WNDCLASSEX
            {
                cbSize = (uint)Marshal.SizeOf(typeof(WNDCLASSEX)),
                lpfnWndProc = _wndProc,
                hInstance = GetModuleHandle(null),
                lpszClassName = className
            };
            RegisterClassEx(ref windowClass);
            lock (Alive) Alive.Add(this);

            // No WS_VISIBLE and no parent: hidden, yet a top-level window that FindWindow sees.
            CreateWindowEx(0, className, caption, 0, 0, 0, 0, 0, IntPtr.Zero, IntPtr.Zero, windowClass.hInstance, IntPtr.Zero);
            Regist.ChangeWindowMessageFilter(Regist.WM_COPYDATA, 1);
        }

        private IntPtr OnWndProc(IntPtr hWnd, uint msg, UIntPtr wParam, IntPtr lParam)
        {
            WndProc?.Invoke(this, new MessageEventArgs(msg, wParam, lParam));
            if (msg == WM_NCDESTROY)
                lock (Alive) Alive.Remove(this);
            return DefWindowProc(hWnd, msg, wParam, lParam);
        }
    }
}
