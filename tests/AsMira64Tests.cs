/*
 * Runs the AsMira64 program on its own under Mono on a temporary X display. It checks that the
 * program exits within 60 seconds and leaves result.ini beside it reading [OS] Result=0.
 */
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Tests
{
    public class AsMira64Tests
    {
        [Fact]
        public void StartWritesOsResultZeroOverAnEarlierOne()
        {
            string exe = typeof(AsMira64.WinForm).Assembly.Location;
            string resultIni = Path.Combine(Path.GetDirectoryName(exe), "result.ini");
            // Writing Result=1 first shows that the 0 comes from this run.
            File.WriteAllText(resultIni, "[OS]\r\nResult=1\r\n");

            var start = new ProcessStartInfo("xvfb-run", "-a mono \"" + exe + "\"") { UseShellExecute = false };
            using (var process = Process.Start(start))
            {
                Assert.True(process.WaitForExit(60000), "AsMira64 did not quit by itself");
            }

            Assert.Equal("[OS]\r\nResult=0\r\n", File.ReadAllText(resultIni));
        }
    }
}
