/*
 * Checks how Multi_Language picks its language from LANG through the LangFiles folder. A culture
 * whose LCID is listed in AsMultiLang.ini gets that folder's translations, and keys with no
 * translation come back unchanged.
 */
using System;
using System.IO;
using Vlc.DotNet.Wpf.Samples;
using Xunit;

namespace Tests
{
    public class LanguageTests
    {
        [Fact]
        public void IniInitialPicksTheLanguageByTheFullLcidElseByItsLastTwoDigits()
        {
            string langFiles = Path.Combine(Path.GetDirectoryName(typeof(Multi_Language).Assembly.Location), "LangFiles");
            var languages = new INIClass();
            languages.IniFile(Path.Combine(langFiles, "AsMultiLang.ini"));
            // 0809 is the LCID of en-GB, the culture that LANG is set to below.
            languages.IniWriteValue("Languages", "0809", "Test");
            Directory.CreateDirectory(Path.Combine(langFiles, "Test"));
            File.WriteAllText(Path.Combine(langFiles, "Test", "Test.ini"), "[Translations]\r\nClose=Schliessen\r\n");
            string lang = Environment.GetEnvironmentVariable("LANG");
            try
            {
                Environment.SetEnvironmentVariable("LANG", "en_GB.UTF-8");
                Assert.True(Multi_Language.IniInitial());
                Assert.Equal("Test", Multi_Language.g_szCountryName);
                Assert.Equal("Schliessen", Multi_Language.Translate("Close"));
                // Minimize is not in Test.ini, so the key itself is returned.
                Assert.Equal("Minimize", Multi_Language.Translate("Minimize"));

                // en-AU is LCID 0C09, which is not listed, so its last two digits, 09, pick
                // English.
                Environment.SetEnvironmentVariable("LANG", "en_AU.UTF-8");
                Assert.True(Multi_Language.IniInitial());
                Assert.Equal("English", Multi_Language.g_szCountryName);
                Assert.Equal("Close", Multi_Language.Translate("Close"));
            }
            finally
            {
                // LANG is process-wide, so it is restored for the tests that follow.
                Environment.SetEnvironmentVariable("LANG", lang);
            }
        }
    }
}
