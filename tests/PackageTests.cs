/*
 * Tests the package commands of the built program from end to end. Each test builds a small source
 * tree in a fresh temp directory and packs it with -create_package. It then checks one of four
 * things: the log entry, a full extraction, picking a single file, or the error code printed on
 * the "result[...]" line. The "Program" collection gives these tests the shared service fixture
 * and keeps them from running at the same time as the other test classes.
 */
using System.IO;
using Xunit;

namespace Tests
{
    [Collection("Program")]
    public class PackageTests
    {
        /// <summary>
        /// This is the success status that each command prints after "result[Name] = ".
        /// </summary>
        const string OK = "[0x00000000] OK";

        /// <summary>
        /// The helper builds a tree with one text file at the top and one binary file in "sub",
        /// then packs it into "out/app.psdp" next to the tree and asserts that the pack succeeded.
        /// The helper never creates the "out" directory, so the command has to make it. The source
        /// path is handed back so that callers can compare extracted bytes with the originals.
        /// </summary>
        static string MakePackage(out string source)
        {
            string dir = Program.TempDir();
            source = Path.Combine(dir, "src");
            Directory.CreateDirectory(Path.Combine(source, "sub"));
            File.WriteAllText(Path.Combine(source, "top.txt"), "top level");
            // The bytes 0, 255, 10 and 13 check that binary content, including newline and
            // carriage-return bytes, comes back unchanged.
            File.WriteAllBytes(Path.Combine(source, "sub", "data.bin"), new byte[] { 0, 1, 2, 255, 10, 13 });
            string package = Path.Combine(dir, "out", "app.psdp");
            Result r = Program.Run("-create_package", package, source);
            Assert.Contains("result[CreatePackage] = " + OK, r.Output);
            return package;
        }

        [Fact]
        public void CreatePackageIsLogged()
        {
            string package = MakePackage(out string source);
            Assert.True(File.Exists(package));
            // The log lives next to the exe and can hold entries from other runs, so Contains is
            // used: it only asks that this run's block, with its options and result, appears
            // somewhere in the log.
            string log = File.ReadAllText(Path.Combine(Program.ExeDir, "PsmDevice.log"));
            Assert.Contains("[-create_package]\n option-1 : " + package + "\n option-2 : " + source + "\n result = " + OK, log);
        }

        [Fact]
        public void ExtractPackageGivesBackEveryFile()
        {
            string package = MakePackage(out string source);
            string target = Path.Combine(Program.TempDir(), "extracted");
            Result r = Program.Run("-extract_package", target, package);
            Assert.Contains("result[ExtractPackage] = " + OK, r.Output);
            Assert.Equal("top level", File.ReadAllText(Path.Combine(target, "top.txt")));
            // The file is compared byte for byte with the source, not as text.
            Assert.Equal(File.ReadAllBytes(Path.Combine(source, "sub", "data.bin")), File.ReadAllBytes(Path.Combine(target, "sub", "data.bin")));
        }

        [Fact]
        public void PickFileGivesBackOneFile()
        {
            string package = MakePackage(out string source);
            string picked = Path.Combine(Program.TempDir(), "picked.bin");
            // The entry inside the package is named by a forward-slash path relative to the packed
            // root.
            Result r = Program.Run("-pick_file", picked, package, "sub/data.bin");
            Assert.Contains("result[PickFile] = " + OK, r.Output);
            Assert.Equal(File.ReadAllBytes(Path.Combine(source, "sub", "data.bin")), File.ReadAllBytes(picked));
            // A bare file name is written to the current directory.
            string dir = Program.TempDir();
            // The command goes through the shell, which changes into the temp directory first, so
            // the relative name "bare.bin" resolves there. MONO_IOMAP=all is set by hand to match
            // what Program.Start sets.
            Program.Shell("cd " + dir + " && MONO_IOMAP=all mono " + Program.Exe + " -pick_file bare.bin " + package + " sub/data.bin");
            Assert.Equal(File.ReadAllBytes(picked), File.ReadAllBytes(Path.Combine(dir, "bare.bin")));
        }

        [Fact]
        public void PackageErrors()
        {
            string package = MakePackage(out string source);
            string dir = Program.TempDir();
            // A missing entry gives 0x80010004, and the next assertion checks that no partial
            // output file is left behind.
            Assert.Contains("result[PickFile] = [0x80010004]", Program.Run("-pick_file", Path.Combine(dir, "x"), package, "missing.txt").Output);
            Assert.False(File.Exists(Path.Combine(dir, "x")));
            Assert.Contains("result[ExtractPackage] = [0x80010013]", Program.Run("-extract_package", Path.Combine(dir, "y"), Path.Combine(dir, "none.psdp")).Output);
            // A plain text file passed as the package gives 0x80010002, unlike a missing file,
            // which gives 0x80010013.
            Assert.Contains("result[ExtractPackage] = [0x80010002]", Program.Run("-extract_package", Path.Combine(dir, "y"), Path.Combine(source, "top.txt")).Output);
            Assert.Contains("result[CreatePackage] = [0x80010004]", Program.Run("-create_package", Path.Combine(dir, "z.psdp"), Path.Combine(dir, "nodir")).Output);
        }
    }
}
