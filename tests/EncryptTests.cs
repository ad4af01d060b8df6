/*
 * Runs -encrypt_directory on a small two-file tree. Plain mode copies every file, subfolders
 * included, and each bad set of arguments must print its expected result without writing any file.
 */
using System.IO;
using Xunit;

namespace Tests
{
    [Collection("Program")]
    public class EncryptTests
    {
        /// <summary>
        /// Builds in/a.txt and in/sub/b.txt in a fresh temp folder and returns the in path, handing
        /// the temp folder back through dir.
        /// </summary>
        static string Source(out string dir)
        {
            dir = Program.TempDir();
            string source = Path.Combine(dir, "in");
            Directory.CreateDirectory(Path.Combine(source, "sub"));
            File.WriteAllText(Path.Combine(source, "a.txt"), "first");
            File.WriteAllText(Path.Combine(source, "sub", "b.txt"), "second");
            return source;
        }

        [Fact]
        public void PlainCopiesEveryFile()
        {
            string source = Source(out string dir);
            string output = Path.Combine(dir, "out");
            // Plain mode is given NULL for both key arguments.
            Result r = Program.Run("-encrypt_directory", output, source, "Plain", "NULL", "NULL");
            Assert.Contains("result[EncryptDirectory] = [0x00000000] OK", r.Output);
            Assert.Equal("first", File.ReadAllText(Path.Combine(output, "a.txt")));
            Assert.Equal("second", File.ReadAllText(Path.Combine(output, "sub", "b.txt")));
        }

        [Fact]
        public void EncryptErrors()
        {
            string source = Source(out string dir);
            string output = Path.Combine(dir, "out"), key = Path.Combine(dir, "k.key"), empty = Path.Combine(dir, "empty");
            File.WriteAllText(key, "key");
            Directory.CreateDirectory(empty);
            // The file sits nine levels below dir/deep, which is the input of the too-deep case
            // below.
            string deep = Path.Combine(dir, "deep", "1", "2", "3", "4", "5", "6", "7", "8", "9");
            Directory.CreateDirectory(deep);
            File.WriteAllText(Path.Combine(deep, "f.txt"), "deep");
            // Each row holds output, input, mode, two key paths and the expected result text. Only
            // the last row passes every argument check and so reaches the entitlement refusal.
            string[][] cases = {
                new[] { output, source + "x", "Plain", "NULL", "NULL", "[0x80010101] Directory not found." },
                new[] { output, empty, "Plain", "NULL", "NULL", "[0x80010103] Directory there is no file." },
                new[] { source, source, "Plain", "NULL", "NULL", "[0x80010106] The same directory cannot be specified." },
                new[] { output, source, "Full", "NULL", "NULL", "[0x80010104] Only Plain can be specified." },
                new[] { output, source, "Plain", key, key, "[0x80010105] Plain cannot be specified." },
                new[] { output, source, "Full", key, key + "x", "[0x80010004] Invalid file path." },
                new[] { output, Path.Combine(dir, "deep"), "Plain", "NULL", "NULL", "[0x80010102] Directory hierarchy is too deep." },
                new[] { output, source, "Full", key, key, "[0x808F1107] Entitlement check failed." },
            };
            foreach (string[] c in cases)
            {
                Result r = Program.Run("-encrypt_directory", c[0], c[1], c[2], c[3], c[4]);
                Assert.Contains("result[EncryptDirectory] = " + c[5], r.Output);
                // After every case the output folder must either not exist or hold no files.
                Assert.Empty(Directory.Exists(output) ? Directory.GetFiles(output, "*", SearchOption.AllDirectories) : new string[0]);
            }
        }
    }
}
