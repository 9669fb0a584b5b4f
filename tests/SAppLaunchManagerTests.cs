/*
 * Tests SAppLaunchManager by launching shell commands that write to temp files and then polling
 * for those files, so the tests need /bin/sh.
 */
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace Evritra.Voice.Message.Tests
{
    public class SAppLaunchManagerTests
    {
        /// <summary>
        /// Polls up to 100 times at 50 ms, about 5 seconds, then waits 50 ms more so the writer can
        /// finish; if the file never appears, the read throws.
        /// </summary>
        private static string WaitForFile(string path)
        {
            for (int i = 0; i < 100 && !File.Exists(path); i++)
            {
                Thread.Sleep(50);
            }
            Thread.Sleep(50);
            return File.ReadAllText(path).Trim();
        }

        [Fact]
        public void LaunchDesktopAppStartsProgramWithArguments()
        {
            string output = Path.GetTempFileName();
            // The temp file is deleted so that its later existence proves the program ran.
            File.Delete(output);

            Assert.True(SAppLaunchManager.LaunchDesktopApp("/bin/sh", "-c \"echo started > " + output + "\""));
            Assert.Equal("started", WaitForFile(output));
            // An empty path and a missing program both give false rather than throwing.
            Assert.False(SAppLaunchManager.LaunchDesktopApp("", "x"));
            Assert.False(SAppLaunchManager.LaunchDesktopApp("/no/such/program", null));
        }

        [Fact]
        public void LaunchUniversalAppReturnsPidOfStartedApp()
        {
            string output = Path.GetTempFileName();
            File.Delete(output);
            string script = Path.GetTempFileName();
            File.WriteAllText(script, "#!/bin/sh\necho $$ > " + output + "\n");
            // The script must be executable to be started directly.
            Process.Start("chmod", "+x " + script).WaitForExit();

            // The script writes its own shell pid ($$), which must equal the returned pid.
            uint pid = SAppLaunchManager.LaunchUniversalApp(script, "start");
            Assert.NotEqual(0u, pid);
            Assert.Equal(pid.ToString(), WaitForFile(output));
            // Failure is reported as pid 0.
            Assert.Equal(0u, SAppLaunchManager.LaunchUniversalApp("/no/such/app"));
        }
    }
}
