/*
 * Picks a translation INI file from the system default locale and looks strings up in it.
 * IniInitial must run first. It maps the LCID, through the [Languages] section of
 * LangFiles\AsMultiLang.ini next to the assembly, to a folder name. It then stores the path
 * LangFiles\<name>\<name>.ini in static state, which Translate reads.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using System.IO;
using System.Reflection;

namespace Vlc.DotNet.Wpf.Samples
{
	class Multi_Language
    {
        const string _MainSection_ = "Languages";
        const string _Translations_ = "Translations";
        const string _DefaultLanguage_ = "English";
        static string m_LanguageFile;
        public static string g_szLCID;
        public static string g_szCountryName;

        [DllImport("kernel32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private static extern uint GetPrivateProfileString(
            string lpAppName,
            string lpKeyName,
            string lpDefault,
            System.Text.StringBuilder lpReturnedString,
            uint nSize,
            string lpFileName);

        [System.Runtime.InteropServices.DllImport("shell32.dll")]
        static extern int SHGetFolderPath(IntPtr hwndOwner, int nFolder, IntPtr hToken, uint dwFlags, [System.Runtime.InteropServices.Out] System.Text.StringBuilder pszPath);

        [DllImport("kernel32.dll")]
        public static extern int GetSystemDefaultLCID();

        public static bool IniInitial()
        {
            string szFileName = System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\LangFiles\\AsMultiLang.ini";
            string szLanguagePath = System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\LangFiles";

            try
            {
                // Example: an LCID of 0x409 becomes "409", is padded to "0409", and szLang is then
                // "09". A result still shorter than four characters makes Substring throw, which
                // the catch turns into false.
                g_szLCID = Convert.ToString(GetSystemDefaultLCID(), 16);
                if (g_szLCID.Length < 4)
                    g_szLCID = "0" + g_szLCID;
                String szLang = g_szLCID.Substring(2, 2);

                StringBuilder sb = new StringBuilder(255);
                // The full four-digit key is tried first, and the two-digit key is tried only if
                // that has no entry.
                if ( GetPrivateProfileString(_MainSection_, g_szLCID, "", sb, 255, szFileName) != 0)
                {
                    m_LanguageFile = szLanguagePath + "\\" + sb + "\\" + sb + ".ini";
                    g_szCountryName = sb.ToString();
                }
                else if (GetPrivateProfileString(_MainSection_, szLang, "", sb, 255, szFileName) != 0)
                {
                    m_LanguageFile = szLanguagePath + "\\" + sb + "\\" + sb + ".ini";
                    g_szCountryName = sb.ToString();
                }

                // If the language files do not exist, return false
                if (!File.Exists(m_LanguageFile))
                {
                    // If neither key matched, m_LanguageFile keeps its previous value (null on the
                    // first call), and File.Exists then reports false.
                    return false;
                }
            }
            catch (System.Exception)
            {
                return false;
            }

            // operate successfully
            return true;
        }

        public static string Translate(string szString)
        {
            StringBuilder sb = new StringBuilder(255);
            // The lookup key doubles as the default, so an untranslated string or a missing file
            // yields the input unchanged. Results are limited by the 255-character buffer.
            GetPrivateProfileString(_Translations_, szString, szString, sb, 255, m_LanguageFile);
            return sb.ToString();
        }
    }
}
