using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Tests
{
    public class WMPLibExampleTests
    {
        [Fact]
        public void ExamplePrintsThePositionDurationErrorAndMode()
        {
            string folder = AppDomain.CurrentDomain.BaseDirectory;
            string missing = Path.Combine(folder, "no-such-clip.wav");
            // Quoting keeps the missing path one argument even if the folder has spaces; clip.wav
            // resolves against the working directory.
            var start = new ProcessStartInfo("mono", "WMPLibExample.exe clip.wav \"" + missing + "\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                WorkingDirectory = folder
            };
            using (var process = Process.Start(start))
            {
                // Reading all output before waiting avoids a deadlock if the child fills the
                // redirected pipe.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();

                Assert.Equal(0, process.ExitCode);
                // The error line must contain the same absolute path passed in, and each line ends
                // with a bare newline.
                Assert.Equal("position after seek: 0.5 s\nduration: 2.0 s\nerror: Could not find file \"" + missing + "\"\nloop mode: True\n", output);
            }
        }
    }
}
