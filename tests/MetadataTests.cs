/*
 * Compiles an app.xml with -compile_metadata. The missing icon is an error unless -ignore_image is
 * given, and malformed XML, a missing input file and a layout without the compiler script each
 * give their own result.
 */
using System.IO;
using Xunit;

namespace Tests
{
    [Collection("Program")]
    public class MetadataTests
    {
        /// <summary>
        /// The XML names icon.png, which does not exist until partway through CompilesAppXml.
        /// </summary>
        const string AppXml = "<application project_name=\"Demo\"><name value=\"Demo App\"/><icon file=\"icon.png\"/></application>";

        [Fact]
        public void CompilesAppXml()
        {
            string dir = Program.TempDir();
            string xml = Path.Combine(dir, "app.xml"), output = Path.Combine(dir, "out", "app.cxml");
            File.WriteAllText(xml, AppXml);
            // With icon.png absent, the compile fails; adding -ignore_image lets it succeed.
            Assert.Contains("result[CompileMetadata] = [0x80010005]", Program.Run("-compile_metadata", output, xml).Output);
            Assert.Contains("result[CompileMetadata] = [0x00000000] OK", Program.Run("-compile_metadata", output, xml, "-ignore_image").Output);
            // The output holds the project_name attribute as a quoted key and value.
            Assert.Contains("\"project_name\": \"Demo\"", File.ReadAllText(output));
            File.WriteAllText(Path.Combine(dir, "icon.png"), "png");
            // The old output is deleted so that the next assertion reads a file written by this
            // run.
            File.Delete(output);
            Assert.Contains("result[CompileMetadata] = [0x00000000] OK", Program.Run("-compile_metadata", output, xml).Output);
            Assert.Contains("\"value\": \"Demo App\"", File.ReadAllText(output));
        }

        [Fact]
        public void CompileErrors()
        {
            string dir = Program.TempDir();
            string bad = Path.Combine(dir, "bad.xml"), output = Path.Combine(dir, "out.cxml");
            File.WriteAllText(bad, "<application><name></application>");
            // Malformed XML fails even when -ignore_image is given.
            Assert.Contains("result[CompileMetadata] = [0x80010005]", Program.Run("-compile_metadata", output, bad, "-ignore_image").Output);
            Assert.Contains("result[CompileMetadata] = [0x80010004]", Program.Run("-compile_metadata", output, Path.Combine(dir, "none.xml")).Output);

            // A layout without the compiler script in either place.
            string layout = Program.TempDir();
            // The layout holds only the exe and its config under PsmDevice, with lib linked to the
            // real layout, so the script is missing from both places.
            Directory.CreateDirectory(Path.Combine(layout, "PsmDevice"));
            foreach (string name in new[] { "PsmDevice.exe", "PsmDevice.exe.config" })
            {
                File.Copy(Path.Combine(Program.ExeDir, name), Path.Combine(layout, "PsmDevice", name));
            }
            Program.Shell("ln -s '" + Path.Combine(Program.Layout, "lib") + "' '" + Path.Combine(layout, "lib") + "'");
            Result r = Program.RunExe(Path.Combine(layout, "PsmDevice", "PsmDevice.exe"), "-compile_metadata", output, bad);
            // The missing-script message is printed on the line right before the result.
            Assert.Contains("app information compiler script not found.\nresult[CompileMetadata] = [0x80010011]", r.Output);
        }
    }
}
