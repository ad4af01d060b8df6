/*
 * Checks the command-line front end with no option and with an unknown one, through Program.Run's
 * exit code and captured output.
 */
using Xunit;

namespace Tests
{
    [Collection("Program")]
    public class CommandLineTests
    {
        [Fact]
        public void NoOptionPrintsUsage()
        {
            Result r = Program.Run();
            // With no option the program prints usage and still exits with 0.
            Assert.Equal(0, r.Code);
            Assert.Contains("Usage :", r.Output);
            Assert.Contains("-create_package [OutputPackage] [InputDirectory]", r.Output);
            Assert.Contains("-kill [GUID]", r.Output);
        }

        [Fact]
        public void UnknownOptionIsNamed()
        {
            // Only the message is checked here, not the exit code.
            Result r = Program.Run("-no_such_option");
            Assert.Contains("Unknown command : -no_such_option", r.Output);
        }
    }
}
