/*
 * Tests the device commands that go through the running service. Each test creates device
 * directories, drives them with install, launch, kill, file and key commands, and checks three
 * things: the printed result lines, the files in the device directory, and the device's log.txt.
 * The class inherits DeviceTest so that the devices are removed after each test. The last test
 * stops the service and starts it again, so it is still running when the fixture disposes.
 */
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace Tests
{
    [Collection("Program")]
    public class ServiceTests : DeviceTest
    {
        /// <summary>
        /// This is the success status printed after "result[Name] = ".
        /// </summary>
        const string OK = "[0x00000000] OK";

        /// <summary>
        /// A device with the application "App" installed from a package of one file.
        /// </summary>
        public static string DeviceWithApp()
        {
            string guid = Program.NewDevice();
            string dir = Program.TempDir();
            File.WriteAllText(Path.Combine(dir, "main.txt"), "application");
            string package = Path.Combine(dir, "pkg", "app.psdp");
            // The create result here is not checked; a failed package shows up as a failed install
            // on the next line.
            Program.Run("-create_package", package, dir);
            Assert.Contains("result[Install] = " + OK, Program.Run("-install", guid, package, "App").Output);
            return guid;
        }

        static string DeviceLog(string guid)
        {
            // Commands sent to a device append lines to this file in its directory.
            return File.ReadAllText(Path.Combine(Program.DeviceDir(guid), "log.txt"));
        }

        [Fact]
        public void ListDevicesShowsEachDevice()
        {
            string on = Program.NewDevice("Vita", "on", "VITA42");
            string off = Program.NewDevice("Android", "off", "ANDROID7");
            Result r = Program.Run("-list_devices");
            Assert.Contains(on + "\tVita\ton\tVITA42", r.Output);
            Assert.Contains(off + "\tAndroid\toff\tANDROID7", r.Output);
            // The first output line is the device count. It is compared with every directory under
            // layout/devices, so devices left over from elsewhere count too. Each device line
            // holds its guid, type, state and id separated by tabs.
            Assert.Equal(Directory.GetDirectories(Path.Combine(Program.Layout, "devices")).Length.ToString(), r.Output.Split('\n')[0]);
        }

        [Fact]
        public void InstallListAndUninstall()
        {
            string guid = DeviceWithApp();
            Result r = Program.Run("-list_apps", guid);
            // The size listed for the app must equal the size of the file apps/App in the device
            // directory.
            Assert.Contains("App\t" + new FileInfo(Path.Combine(Program.DeviceDir(guid), "apps", "App")).Length, r.Output);
            Assert.Contains("result[Uninstall] = " + OK, Program.Run("-uninstall", guid, "App").Output);
            Assert.DoesNotContain("App\t", Program.Run("-list_apps", guid).Output);
            // A second uninstall gives 0x80010003, and installing from a missing package gives
            // 0x80010013.
            Assert.Contains("result[Uninstall] = [0x80010003]", Program.Run("-uninstall", guid, "App").Output);
            Assert.Contains("result[Install] = [0x80010013]", Program.Run("-install", guid, "/no/such.psdp", "App").Output);
        }

        [Fact]
        public void LaunchStatusAndKill()
        {
            string guid = DeviceWithApp();
            Assert.Contains("not running", Program.Run("-get_psmapp_status", guid).Output);
            // Launch takes four flags and then a text. The expected log line on 327 shows the
            // flags in parentheses, then "kill App", and only after that the text.
            Assert.Contains("result[Launch] = " + OK, Program.Run("-launch", guid, "App", "False", "False", "True", "True", "END-TEXT").Output);
            Assert.Equal("running", Program.Run("-get_psmapp_status", guid).Output.Trim());
            Assert.Contains("result[Kill] = " + OK, Program.Run("-kill", guid).Output);
            Assert.Contains("not running", Program.Run("-get_psmapp_status", guid).Output);
            // Killing a device where nothing is running gives 0x8001000B.
            Assert.Contains("result[Kill] = [0x8001000B]", Program.Run("-kill", guid).Output);
            Assert.Contains("launch App (False False True True)\nkill App\nEND-TEXT\n", DeviceLog(guid));
            // Launch also accepts three flags; an app that is not installed gives 0x80010003.
            Assert.Contains("result[Launch] = [0x80010003]", Program.Run("-launch", guid, "Other", "False", "False", "True").Output);
        }

        [Fact]
        public void LaunchUnityAndLaunchDev()
        {
            string guid = DeviceWithApp();
            // The arguments after the app name appear in the log exactly as given.
            Assert.Contains("result[LaunchUnity] = " + OK, Program.Run("-launch_unity", guid, "App", "-first", "second").Output);
            Assert.Contains("launch App -first second\n", DeviceLog(guid));
            Assert.Contains("result[LaunchDev] = " + OK, Program.Run("-launch_dev", guid, "App", "DEV-END").Output);
            // A launch_dev run logs "(monitoring)", and its final text appears only after the kill
            // line, so the kill comes before the log is read.
            Program.Run("-kill", guid);
            Assert.Contains("launch App (monitoring)\nkill App\nDEV-END\n", DeviceLog(guid));
        }

        [Fact]
        public void RequestAndResponseEnd()
        {
            string guid = DeviceWithApp();
            Program.Run("-launch", guid, "App", "False", "False", "True");
            // After the end request the app is no longer running. The response is logged with its
            // code and text.
            Assert.Contains("result[RequestEndPsmApp] = " + OK, Program.Run("-request_end_psmapp", guid, "please").Output);
            Assert.Contains("not running", Program.Run("-get_psmapp_status", guid).Output);
            Assert.Contains("result[ResponseEndPsmApp] = " + OK, Program.Run("-response_end_psmapp", guid, "0", "done").Output);
            Assert.Contains("request end (please) App\nresponse end 0 done\n", DeviceLog(guid));
        }

        [Fact]
        public void DeviceSeedComesFromTheDevice()
        {
            string dir = Program.TempDir();
            string a = Program.NewDevice(id: "SEED-A"), b = Program.NewDevice(id: "SEED-B");
            // The seed goes to a directory that does not exist yet, so the command has to create
            // the "a" and "b" folders.
            Assert.Contains("result[GetDeviceSeed] = " + OK, Program.Run("-get_device_seed", a, Path.Combine(dir, "a", "seed")).Output);
            Program.Run("-get_device_seed", b, Path.Combine(dir, "b", "seed"));
            byte[] seedA = File.ReadAllBytes(Path.Combine(dir, "a", "seed"));
            // A seed of at least 1228 bytes is expected, and devices with different ids must give
            // different seeds.
            Assert.True(seedA.Length >= 1228);
            Assert.NotEqual(seedA, File.ReadAllBytes(Path.Combine(dir, "b", "seed")));
        }

        [Fact]
        public void AppExeKeyExistsOnceSet()
        {
            string guid = Program.NewDevice();
            string key = Path.Combine(Program.TempDir(), "TITLE00001.key");
            File.WriteAllText(key, "key");
            // The command prints "0" or "1". The key file is named after the title, and
            // "TITLE0000", a prefix of that title, still gives "0".
            Assert.Equal("0", Program.Run("-exist_appexekey", guid, "1234", "TITLE00001", "env").Output.Trim());
            Assert.Contains("result[SetAppExeKey] = " + OK, Program.Run("-set_appexekey", guid, key).Output);
            Assert.Equal("1", Program.Run("-exist_appexekey", guid, "1234", "TITLE00001", "env").Output.Trim());
            Assert.Equal("0", Program.Run("-exist_appexekey", guid, "1234", "TITLE0000", "env").Output.Trim());
        }

        [Fact]
        public void GetAndDeleteDeviceFile()
        {
            string guid = Program.NewDevice();
            string copy = Path.Combine(Program.TempDir(), "device.txt");
            Assert.Contains("result[GetDeviceFile] = " + OK, Program.Run("-get_device_file", guid, "device.txt", copy).Output);
            // This is exactly the line NewDevice wrote with its default values.
            Assert.Equal("Vita on DEV0001\n", File.ReadAllText(copy));
            Assert.Contains("result[DelDeviceFile] = " + OK, Program.Run("-del_device_file", guid, "device.txt").Output);
            Assert.False(File.Exists(Path.Combine(Program.DeviceDir(guid), "device.txt")));
        }

        [Fact]
        public void ErrorTextClearLogAndAgentVersion()
        {
            string guid = DeviceWithApp();
            Program.Run("-kill", guid);
            Result r = Program.Run("-get_errstr", guid);
            // With no app running, the error text is printed just before the result line.
            Assert.Contains("no application is running\nresult[GetErrStr] = " + OK, r.Output);
            Program.Run("-launch", guid, "App", "False", "False", "True");
            Assert.Contains("result[ClearLog] = " + OK, Program.Run("-clear_log", guid).Output);
            // The log is emptied even while an app is running.
            Assert.Equal("", DeviceLog(guid));
            Assert.Contains("result[AgentVersion] = " + OK, Program.Run("-agent_version", guid).Output);
        }

        [Fact]
        public void UnknownOrOffDeviceAndWrongArguments()
        {
            const string NoDevice = "[0x80010001] Connection with a device has not been established.";
            // An unknown guid and a device in the "off" state both give 0x80010001.
            Assert.Contains("result[Kill] = " + NoDevice, Program.Run("-kill", "12345678-1234-1234-1234-123456789abc").Output);
            Assert.Contains("result[AgentVersion] = " + NoDevice, Program.Run("-agent_version", Program.NewDevice(state: "off")).Output);
            // Here num counts the single argument that was passed.
            Assert.Contains("Unexpected number of arguments : -kill num = 1", Program.Run("-kill").Output);
        }

        [Fact]
        public void KillServiceThenStartService()
        {
            Assert.Contains("result[KillService] = " + OK, Program.Run("-kill_service").Output);
            Program.WaitFor(() => !Program.ServiceListens(), "the service stops");
            // The copy that the client may have spawned before it connected must not take over.
            Thread.Sleep(3000);
            Assert.False(Program.ServiceListens());
            // This asserts only the first line of output, since the started service may keep the
            // output open.
            Process start = Program.Start(Program.Exe, "-start_service");
            Assert.Equal("result[StartService] = " + OK, start.StandardOutput.ReadLine());
            Program.WaitFor(Program.ServiceListens, "the service listens again");
        }
    }
}
