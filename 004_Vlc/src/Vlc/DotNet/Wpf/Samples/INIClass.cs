using System;
using System.Text;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

namespace Vlc.DotNet.Wpf.Samples
{
	class INIClass
    {
        public string path;

        /// <summary>
        /// Declared without CharSet, so strings marshal as ANSI.
        /// </summary>
        [DllImport("kernel32")] 
        private static extern long WritePrivateProfileString(String section, String key, String val, String filePath );

        [DllImport("kernel32")] 
        private static extern int GetPrivateProfileString(String section, String key, String def, StringBuilder retVal, int size, String filePath );

        /// <summary>
        /// Set the path of the ini file
        /// </summary>
        public void IniFile(string INIPath)
        {
            path = INIPath;
        }

        /// <summary>
        /// Write the value into the selected section
        /// </summary>
        public void IniWriteValue(string Section, string Key, string Value)
        {
            WritePrivateProfileString(Section, Key, Value, path );
        }

        /// <summary>
        /// Read the value from the selected section
        /// </summary>
        public string IniReadValue(string Section, string Key)
        {
            // Values longer than 254 characters are truncated. A missing key or file gives an
            // empty string, because the default passed is empty.
            StringBuilder temp = new StringBuilder(255);

            GetPrivateProfileString(Section, Key, "", temp, 255, path);

            return temp.ToString();
        }
    }
}
