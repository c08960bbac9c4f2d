/*
 * Holds shared constants: command codes, Win32 message values, message-name strings, group codes,
 * a registry path, a window class and caption, and INI file, section and key names.
 */
using System;

namespace BRIVERIA.DT.CommonFolder
{
    internal static class Constants {
        /// <summary>
        /// The four app commands run consecutively from 65537 (0x10001) to 65540.
        /// </summary>
        public const System.UInt32 CMD_INIT_APP = 65537;
        public const System.UInt32 CMD_SHOW_APP = 65538;
        public const System.UInt32 CMD_HIDE_APP = 65539;
        public const System.UInt32 CMD_UNINIT_APP = 65540;

        /// <summary>
        /// These reuse the app command values, so a code alone cannot tell a gadget command from an
        /// app command.
        /// </summary>
        public const System.UInt32 CMD_START_GADGET = 65537;
        public const System.UInt32 CMD_SHOW_GADGET = 65538;
        public const System.UInt32 CMD_HIDE_GADGET = 65539;
        public const System.UInt32 CMD_EXIT_GADGET = 65540;

        /// <summary>
        /// These equal the standard Win32 values 0xFFFF and 0x0010.
        /// </summary>
        public const System.UInt32 HWND_BROADCAST = 65535;
        public const System.UInt32 WM_CLOSE = 16;
        /// <summary>
        /// Same value as CMD_INIT_APP and CMD_START_GADGET.
        /// </summary>
        public const int wParamRadar = 65537;

        public const string MSTR_CLOSE_APPS = "AEGIS II - Close Apps";

        public const string MSTR_NOTIFY_MATRIX = "AEGIS II - Notify Matrix";

        /// <summary>
        /// Group codes step by 16: 0, 16, 32, 48.
        /// </summary>
        public const System.UInt32 GROUP_MATRIX = 0;
        public const System.UInt32 GROUP_TOOL = 16;
        public const System.UInt32 GROUP_MONITOR = 32;
        public const System.UInt32 GROUP_GAME_MODE = 48;

        /// <summary>
        /// The doubled backslashes are escapes, so the runtime path has single separators.
        /// </summary>
        public const string BASE_SUB_KEY = "SOFTWARE\\BRIVERIA\\AEGIS II";

        public const string MATRIX_CLASS_NAME = "AEGIS II Class";
        public const string MATRIX_CAPTION_NAME = "AEGIS II";

        public const string APP_MAIN_INI_NAME = "AppSetup.ini";
        public const string APP_MAIN_SECTION_NAME = "Setup";
        public const string APP_INI_KEY_SHOW = "Show";
        public const string APP_INI_KEY_WIDTH = "Width";
        public const string APP_INI_KEY_HEIGHT = "Height";
        public const string APP_INI_KEY_POS_X = "PosX";
        public const string APP_INI_KEY_POS_Y = "PosY";
    }
}
