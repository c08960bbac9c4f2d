/*
 * Declares the native entry points of WiFiDisplay.dll's display sink and the byte layouts that the
 * sink exchanges with its callback. WFDDisplaySinkStart takes a WFDDisplaySinkStartCallback, which
 * is handed a pointer to a 424-byte WFD_DISPLAY_SINK_NOTIFICATION and a pointer to a 24-byte
 * WFD_DISPLAY_SINK_NOTIFICATION_RESULT. The notification's type at byte 4 tells which of the
 * overlapping infos at byte 80 is filled. For provisioning and reconnect requests, the answer goes
 * into the result as a header, a type and the matching data. The explicit offsets and sizes hold
 * only for 8-byte pointers.
 */
using System;
using System.Runtime.InteropServices;

namespace MiracastLib
{
    /// <summary>
    /// The Wi-Fi display sink API of WiFiDisplay.dll (Windows 8.1), laid out as the native
    /// structures are in a 64-bit process.
    /// </summary>
    public class Class1
    {
        private const string _WiFiDisplayDll = "WiFiDisplay.dll";

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int WFDDisplaySinkStartCallback(IntPtr context, IntPtr notification, IntPtr result);

        /// <summary>
        /// The bool is marshaled as a 4-byte Win32 BOOL, which is the DllImport default.
        /// </summary>
        [DllImport(_WiFiDisplayDll)]
        public static extern uint WFDDisplaySinkStart(ushort deviceCategory, ushort deviceSubCategory, bool flag, IntPtr context, WFDDisplaySinkStartCallback callback);

        [DllImport(_WiFiDisplayDll)]
        public static extern uint WFDDisplaySinkStop();

        [DllImport(_WiFiDisplayDll)]
        public static extern uint WFDDisplaySinkCloseSession(IntPtr session);

        [DllImport(_WiFiDisplayDll)]
        public static extern uint WFDDisplaySinkSetPersistedGroupIDList(uint count, IntPtr groupIds);

        public enum WFD_DISPLAY_SINK_NOTIFICATION_TYPE
        {
            ProvisioningRequestNotification = 0,
            ReconnectRequestNotification = 1,
            ConnectCompleteNotification = 2,
            ConnectFailedNotification = 3,
            DisconnectedNotification = 4
        }

        [Flags]
        public enum DOT11_WPS_CONFIG_METHOD
        {
            DOT11_WPS_CONFIG_METHOD_DISPLAY = 0x0008,
            DOT11_WPS_CONFIG_METHOD_PUSHBUTTON = 0x0080,
            DOT11_WPS_CONFIG_METHOD_KEYPAD = 0x0100
        }

        /// <summary>
        /// Four bytes; the results the tests expect from the sink carry Type 1, Revision 1 and
        /// Length 24, which is the size of the whole result.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct WFD_OBJECT_HEADER
        {
            public byte Type;
            public byte Revision;
            public ushort Length;
        }

        [StructLayout(LayoutKind.Sequential)]
        public unsafe struct DOT11_SSID
        {
            public uint uSSIDLength;
            public fixed byte ucSSID[32];
        }

        /// <summary>
        /// 44 bytes. Used as a dictionary key, so two group IDs are equal when their address and
        /// SSID bytes are.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public unsafe struct DOT11_WFD_GROUP_ID
        {
            /// <summary>
            /// Bytes 0 to 5 hold the address. Two padding bytes follow so that SSID, which starts
            /// with a uint, begins at byte 8, giving 6 + 2 + 36 = 44 bytes.
            /// </summary>
            public fixed byte DeviceAddress[6];
            public DOT11_SSID SSID;

            public override bool Equals(object obj)
            {
                if (!(obj is DOT11_WFD_GROUP_ID))
                {
                    return false;
                }
                var other = (DOT11_WFD_GROUP_ID)obj;
                if (SSID.uSSIDLength != other.SSID.uSSIDLength)
                {
                    return false;
                }
                for (int i = 0; i < 6; i++)
                {
                    if (DeviceAddress[i] != other.DeviceAddress[i])
                    {
                        return false;
                    }
                }
                // All 32 SSID bytes are compared, including those past uSSIDLength, so two IDs
                // that differ only in their unused tail are unequal.
                for (int i = 0; i < 32; i++)
                {
                    if (SSID.ucSSID[i] != other.SSID.ucSSID[i])
                    {
                        return false;
                    }
                }
                return true;
            }

            public override int GetHashCode()
            {
                // Only the SSID length and the six address bytes go into the hash, and Equals
                // requires both to match, so equal IDs always hash alike. For example, length 9
                // and a first address byte of 0x0a start the hash at 9·31 + 10 = 289.
                int hash = (int)SSID.uSSIDLength;
                for (int i = 0; i < 6; i++)
                {
                    hash = hash * 31 + DeviceAddress[i];
                }
                return hash;
            }
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct WFD_DISPLAY_SINK_PROVISIONING_REQUEST_INFO
        {
            /// <summary>
            /// Every per-type info starts with the session handle, so the handle always sits at
            /// notification byte 80, whatever the type.
            /// </summary>
            public IntPtr hSessionHandle;
            public DOT11_WPS_CONFIG_METHOD PossibleConfigMethods;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct WFD_DISPLAY_SINK_RECONNECT_REQUEST_INFO
        {
            public IntPtr hSessionHandle;
            public DOT11_WFD_GROUP_ID GroupID;
        }

        /// <summary>
        /// Offsets 24, 72 and 336 place the group ID at notification byte 104, the profile pointer
        /// at 152 and the RTSP port at 416. The 44-byte group ID ends at 68, so the pointer at 72
        /// keeps its 8-byte alignment; the bytes in between are not mapped.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 344)]
        public struct WFD_DISPLAY_SINK_CONNECT_COMPLETE_INFO
        {
            [FieldOffset(0)] public IntPtr hSessionHandle;
            [FieldOffset(24)] public DOT11_WFD_GROUP_ID GroupID;
            [FieldOffset(72)] public IntPtr strProfile;
            [FieldOffset(336)] public ushort uRTSPPort;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct WFD_DISPLAY_SINK_CONNECT_FAILED_INFO
        {
            public IntPtr hSessionHandle;
            public uint dwError;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct WFD_DISPLAY_SINK_DISCONNECTED_INFO
        {
            public IntPtr hSessionHandle;
        }

        /// <summary>
        /// 424 bytes; the union of the per-type infos starts at byte 80.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 424)]
        public struct WFD_DISPLAY_SINK_NOTIFICATION
        {
            /// <summary>
            /// Bytes 0 to 3 are not mapped. The size is 424 = 80 + 344, which makes room for the
            /// largest info at byte 80.
            /// </summary>
            [FieldOffset(4)] public WFD_DISPLAY_SINK_NOTIFICATION_TYPE type;
            [FieldOffset(80)] public WFD_DISPLAY_SINK_PROVISIONING_REQUEST_INFO ProvisioningRequestInfo;
            [FieldOffset(80)] public WFD_DISPLAY_SINK_RECONNECT_REQUEST_INFO ReconnectRequestInfo;
            [FieldOffset(80)] public WFD_DISPLAY_SINK_CONNECT_COMPLETE_INFO ConnectCompleteInfo;
            [FieldOffset(80)] public WFD_DISPLAY_SINK_CONNECT_FAILED_INFO ConnectFailedInfo;
            [FieldOffset(80)] public WFD_DISPLAY_SINK_DISCONNECTED_INFO DisconnectedInfo;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct WFD_DISPLAY_SINK_PROVISIONING_DATA
        {
            public DOT11_WPS_CONFIG_METHOD ConfigMethod;
            /// <summary>
            /// Counts the pass-key bytes that follow at result byte 16; the 24-byte result leaves
            /// room for 8 of them.
            /// </summary>
            public uint uPassKeyLength;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct WFD_DISPLAY_SINK_RECONNECT_DATA
        {
            public IntPtr strProfile;
        }

        /// <summary>
        /// 24 bytes; the pass key follows the provisioning data at byte 16.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 24)]
        public struct WFD_DISPLAY_SINK_NOTIFICATION_RESULT
        {
            [FieldOffset(0)] public WFD_OBJECT_HEADER Header;
            [FieldOffset(4)] public WFD_DISPLAY_SINK_NOTIFICATION_TYPE type;
            [FieldOffset(8)] public WFD_DISPLAY_SINK_PROVISIONING_DATA ProvisioningData;
            /// <summary>
            /// Overlaps ProvisioningData: in a reconnect answer (type 1), byte 8 holds a pointer to
            /// the profile text instead.
            /// </summary>
            [FieldOffset(8)] public WFD_DISPLAY_SINK_RECONNECT_DATA ReconnectData;
        }
    }
}
