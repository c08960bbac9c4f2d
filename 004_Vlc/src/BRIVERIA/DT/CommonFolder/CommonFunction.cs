/*
 * Wraps a few user32 calls for exchanging window messages: registering named message ids,
 * broadcasting to every top-level window, and sending or posting to one window found by a fixed
 * class and caption. Callers get an id from GetCloseAppsWM or GetNotifyMatrixWM and pass it as
 * msg. Registered ids are shared between processes that register the same string. Each wrapper
 * turns a managed exception into false or 0 instead of throwing.
 */
using System;
using System.Runtime.InteropServices;

namespace BRIVERIA.DT.CommonFolder
{
    static class CommonFunction
    {
        [DllImport("user32.dll")]
        static extern IntPtr FindWindow(string lpClassName, string lpWindowName);
        [DllImport("user32.dll")]
        static extern IntPtr SendMessage(IntPtr hWnd, UInt32 Msg, UIntPtr wParam, IntPtr lParam);
        [DllImport("user32.dll")]
        static extern IntPtr PostMessage(IntPtr hWnd, UInt32 Msg, UIntPtr wParam, IntPtr lParam);
        [DllImport("user32.dll")]
        static extern uint RegisterWindowMessage(string lpMsgString);

        public static bool SendBroadcastMessage(uint msg, UIntPtr wParam, IntPtr lParam)
        {
            try
            {
                // SendMessage to HWND_BROADCAST blocks until every top-level window has handled
                // the message.
                SendMessage((IntPtr)Constants.HWND_BROADCAST, msg, wParam, lParam);
                // True only means no managed exception was raised, because the native return value
                // is discarded.
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public static bool SendMessageToMatrix(uint msg, UIntPtr wParam, IntPtr lParam)
        {
            try
            {
                // Find the sink window
                IntPtr cosmosWindow = FindWindow("AEGIS II Class", "AEGIS II");

                // Send the message : Return Value is not used
                SendMessage(cosmosWindow, msg, wParam, lParam);

                // If FindWindow finds no match, it returns a zero handle and the send still runs,
                // so true does not confirm delivery.
                return true;
            }
            catch (System.Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Unlike SendMessageToMatrix, PostMessage queues the message and returns without waiting
        /// for the target window to process it.
        /// </summary>
        public static bool PostMessageToMatrix(uint msg, UIntPtr wParam, IntPtr lParam)
        {
            try
            {
                // Find the sink window
                IntPtr cosmosWindow = FindWindow("AEGIS II Class", "AEGIS II");

                // Post the message : Return Value is not used
                PostMessage(cosmosWindow, msg, wParam, lParam);

                return true;
            }
            catch (System.Exception)
            {
                return false;
            }
        }

        public static uint GetCloseAppsWM()
        {
            try
            {
                // RegisterWindowMessage returns the same id to every caller in the session that
                // passes this exact string, or 0 on failure, which is also the value the catch
                // returns.
                return RegisterWindowMessage("AEGIS II - Close Apps");
            }
            catch (System.Exception)
            {
                return 0;
            }
        }

        public static uint GetNotifyMatrixWM()
        {
            try
            {
                return RegisterWindowMessage("AEGIS II - Notify Matrix");
            }
            catch (System.Exception)
            {
                return 0;
            }
        }
    }
}
