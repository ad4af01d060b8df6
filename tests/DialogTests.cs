/*
 * Drives the -check_process dialog end to end. A copy of sleep runs under the name
 * PsmDeviceForUnity, -check_process is started, and xdotool finds the "Running tools" window and
 * presses a key. The test then checks the exit code and whether the tool was closed.
 */
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Runs under Xvfb (tests/run.sh); xdotool answers the dialog from the keyboard.
    /// </summary>
    [Collection("Program")]
    public class DialogTests
    {
        static Process StartMakeSideTool()
        {
            string tool = Path.Combine(Program.TempDir(), "PsmDeviceForUnity");
            // The copy of /bin/sleep gives the process the file name the check looks for, and 300
            // keeps it running for 300 seconds.
            File.Copy("/bin/sleep", tool);
            Program.Shell("chmod +x '" + tool + "'");
            return Process.Start(tool, "300");
        }

        static int Answer(string key)
        {
            Process check = Program.Start(Program.Exe, "-check_process");
            // --sync waits until the window exists, timeout 60 bounds that wait, and head -1 keeps
            // the first match.
            string window = Program.Shell("timeout 60 xdotool search --sync --name 'Running tools' | head -1").Trim();
            // An empty result means no window appeared within 60 seconds.
            Assert.NotEqual("", window);
            Program.Shell("xdotool windowfocus --sync " + window + " key " + key);
            Assert.True(check.WaitForExit(60000));
            return check.ExitCode;
        }

        [Fact]
        public void DialogAnswers()
        {
            Process tool = StartMakeSideTool();
            try
            {
                // Return presses the accept button (exit 0) and leaves this tool running. Escape
                // presses the cancel button (exit 1), and this tool must then exit within 10
                // seconds.
                Assert.Equal(0, Answer("Return"));
                Assert.False(tool.HasExited);
                Assert.Equal(1, Answer("Escape"));
                Assert.True(tool.WaitForExit(10000));
            }
            finally
            {
                // Cleanup, so a failed assertion does not leave the sleep process behind.
                if (!tool.HasExited) tool.Kill();
            }
        }

        [Fact]
        public void NoDialogWithoutBothKinds()
        {
            // With no tool started by this test, the check shows no dialog and exits with 0.
            Assert.Equal(0, Program.Run("-check_process").Code);
        }
    }
}
