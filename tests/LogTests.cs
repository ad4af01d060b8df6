/*
 * Tests the streaming commands. -get_log follows the device log until get_log_end arrives on its
 * input, -wait_for_device reports success, time-out and bad numbers, and -run_app keeps monitoring
 * with a second device attached until the app is killed.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace Tests
{
    [Collection("Program")]
    public class LogTests : DeviceTest
    {
        /// <summary>
        /// Returns the first output line containing text, dropping the lines before it, or null if
        /// the output ends first.
        /// </summary>
        static string ReadLineUntil(Process process, string text)
        {
            string line;
            while ((line = process.StandardOutput.ReadLine()) != null && !line.Contains(text))
            {
            }
            return line;
        }

        [Fact]
        public void GetLogStreamsUntilGetLogEnd()
        {
            string guid = ServiceTests.DeviceWithApp();
            Process log = Program.Start(Program.Exe, "-get_log", guid);
            Program.Run("-launch", guid, "App", "False", "False", "True");
            Program.Run("-kill", guid);
            // Three flags are given to -launch, and the log line shows them followed by a fourth,
            // False.
            Assert.Equal("launch App (False False True False)", ReadLineUntil(log, "launch App"));
            Assert.Equal("kill App", log.StandardOutput.ReadLine());
            // get_log_end on standard input ends the stream, and the process must then exit within
            // 30 seconds.
            log.StandardInput.WriteLine("get_log_end");
            Assert.True(log.WaitForExit(30000));
        }

        [Fact]
        public void WaitForDevice()
        {
            Result r = Program.Run("-wait_for_device", Program.NewDevice());
            Assert.Contains("result[WaitForDevice] = [0x00000000] OK", r.Output);
            r = Program.Run("-wait_for_device", "12345678-1234-1234-1234-123456789abc", "100", "500");
            Assert.Contains("result[WaitForDevice] = [0x8001000A] Connecting time out.", r.Output);
            // Both bad numbers are reported in one run.
            r = Program.Run("-wait_for_device", Program.NewDevice(), "x", "y");
            Assert.Contains("2nd argument must be a number : x", r.Output);
            Assert.Contains("3rd argument must be a number : y", r.Output);
        }

        [Fact]
        public void RunAppMonitorsUntilTheAppEnds()
        {
            string guid = ServiceTests.DeviceWithApp();
            // Another Vita whose app is not running must not end the watch: the device check
            // lists the devices again after its first pass.
            Program.NewDevice();
            string logFile = Path.Combine(Program.ExeDir, "PsmDevice.log");
            // Split yields one more piece than there are "[-list_devices]" entries. With 4 entries
            // in the log, lists() returns 5, so the wait below lasts until it reaches 8, three new
            // listings.
            Func<int> lists = () => File.ReadAllText(logFile).Split(new[] { "[-list_devices]" }, StringSplitOptions.None).Length;
            int before = lists();
            Process run = Program.Start(Program.Exe, "-run_app", guid, "App");
            Assert.NotNull(ReadLineUntil(run, ">>> Start Device Monitoring Mode"));
            Assert.NotNull(ReadLineUntil(run, "launch App (monitoring)"));
            Program.WaitFor(() => lists() >= before + 3, "a second pass of the device check");
            // A line appended to the device's log.txt must show up in -run_app's output.
            File.AppendAllText(Path.Combine(Program.DeviceDir(guid), "log.txt"), "hello from the app\n");
            Assert.Equal("hello from the app", ReadLineUntil(run, "hello"));
            Program.Run("-kill", guid);
            Assert.Equal("kill App", ReadLineUntil(run, "kill"));
            // The end marker must come right after the kill line, with nothing between them.
            Assert.Equal("---------------- END OF LOG ----------------", run.StandardOutput.ReadLine());
            Assert.NotNull(ReadLineUntil(run, ">>> End Device Monitoring Mode"));
            Assert.True(run.WaitForExit(30000));
        }
    }
}
