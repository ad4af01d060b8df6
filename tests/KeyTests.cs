/*
 * Runs each key command with a common argument prefix plus its own inputs and expects the
 * entitlement refusal. It also checks how the command log records options, and that a short or
 * missing input file is reported as an invalid path.
 */
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The key server's stand-in refuses every key: each command runs up to that refusal.
    /// </summary>
    [Collection("Program")]
    public class KeyTests : DeviceTest
    {
        /// <summary>
        /// The result text every refused command here must print.
        /// </summary>
        const string Refused = "[0x808F1107] Entitlement check failed.";

        /// <summary>
        /// Writes a publisher key, a 1228-byte zeroed seed and a 24-byte psmp into a fresh temp
        /// folder and returns their paths in that order.
        /// </summary>
        static string[] Inputs(out string dir)
        {
            dir = Program.TempDir();
            string pub = Path.Combine(dir, "pub.key"), seed = Path.Combine(dir, "seed.bin"), psmp = Path.Combine(dir, "app.psmp");
            File.WriteAllText(pub, "publisher key");
            File.WriteAllBytes(seed, new byte[1228]);
            File.WriteAllBytes(psmp, new byte[24]);
            return new[] { pub, seed, psmp };
        }

        [Theory]
        [InlineData("-get_pubkey", "GetPubKey", "name NEW_REGIST")]
        [InlineData("-get_pubkey_qa", "GetPubKeyQA", "name DELTA")]
        [InlineData("-get_hostkdbg", "GetHostKdbg", "TITLE00001 pub.key")]
        [InlineData("-get_targetkdbg", "GetTargetKdbg", "TITLE00001 pub.key seed.bin")]
        [InlineData("-get_targetkdbg_qa", "GetTargetKdbgQA", "TITLE00001 pub.key seed.bin app.psmp")]
        public void KeyCommandsAreRefused(string command, string type, string rest)
        {
            Inputs(out string dir);
            string output = Path.Combine(dir, "keys", "out.key");
            // The prefix shared by every key command: output path, NULL, NULL, 0, user and
            // password.
            List<string> args = new List<string> { command, output, "NULL", "NULL", "0", "user", "password" };
            foreach (string word in rest.Split(' '))
            {
                // A word that names a file written by Inputs becomes its full path; any other word
                // is passed as written.
                args.Add(File.Exists(Path.Combine(dir, word)) ? Path.Combine(dir, word) : word);
            }
            Result r = Program.Run(args.ToArray());
            Assert.Contains("result[" + type + "] = " + Refused, r.Output);
            // A refused command leaves no output file behind.
            Assert.False(File.Exists(output));
            string log = File.ReadAllText(Path.Combine(Program.ExeDir, "PsmDevice.log"));
            // The log records option-1 as given and option-2 as ***, and the password must not
            // appear as a logged value.
            Assert.Contains("[" + command + "]\n option-1 : " + output + "\n option-2 : ***\n", log);
            Assert.DoesNotContain(" : password\n", log);
        }

        [Fact]
        public void CheckAppExeKeyIsRefusedBeforeTheDevice()
        {
            string[] files = Inputs(out string dir);
            Result r = Program.Run("-check_appexekey", Program.NewDevice(), "TITLE00001", "NULL", "NULL", "0", files[0]);
            Assert.Contains("result[ExistAppExeKey] = " + Refused, r.Output);
        }

        [Fact]
        public void MissingOrShortInputFiles()
        {
            string[] files = Inputs(out string dir);
            string output = Path.Combine(dir, "keys", "out.key"), missing = Path.Combine(dir, "missing");
            Assert.Contains("result[GetHostKdbg] = [0x80010004]",
                Program.Run("-get_hostkdbg", output, "NULL", "NULL", "0", "u", "p", "T", missing).Output);
            // A 1227-byte seed is rejected like a missing file. It is restored to 1228 bytes so
            // that the next case fails only on the missing psmp.
            File.WriteAllBytes(files[1], new byte[1227]);
            Assert.Contains("result[GetTargetKdbg] = [0x80010004]",
                Program.Run("-get_targetkdbg", output, "NULL", "NULL", "0", "u", "p", "T", files[0], files[1]).Output);
            File.WriteAllBytes(files[1], new byte[1228]);
            Assert.Contains("result[GetTargetKdbgQA] = [0x80010004]",
                Program.Run("-get_targetkdbg_qa", output, "NULL", "NULL", "0", "u", "p", "T", files[0], files[1], missing).Output);
        }
    }
}
