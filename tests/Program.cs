/*
 * These helpers let the tests drive PsmDevice.exe from the run layout. They find the "layout"
 * directory above the test assembly, start the exe under mono with MONO_IOMAP=all, and collect its
 * output and exit code. They also create device directories under layout/devices and keep track of
 * them for removal. One ServiceFixture, shared through the "Program" collection, starts the
 * service before the first test and stops it after the last one.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    public class Result
    {
        public int Code;
        public string Output;
    }

    /// <summary>
    /// Runs the built program from the run layout as a user would, and makes stand-in devices.
    /// </summary>
    public static class Program
    {
        public const string HostName = "localhost";
        public const int Port = 50010;
        /// <summary>
        /// Static fields are initialised in the order they are written, so ExeDir and Exe can use
        /// Layout.
        /// </summary>
        public static readonly string Layout = FindLayout();
        public static readonly string ExeDir = Path.Combine(Layout, "PsmDevice");
        public static readonly string Exe = Path.Combine(ExeDir, "PsmDevice.exe");
        /// <summary>
        /// This list holds every directory that NewDevice made; RemoveDevices deletes them.
        /// </summary>
        static readonly List<string> Devices = new List<string>();

        static string FindLayout()
        {
            string dir = Path.GetDirectoryName(typeof(Program).Assembly.Location);
            // The loop walks up from the assembly's folder until a parent holds "layout". TrimEnd
            // makes sure a trailing slash cannot make GetDirectoryName return the same directory
            // again.
            while (!Directory.Exists(Path.Combine(dir, "layout")))
            {
                dir = Path.GetDirectoryName(dir.TrimEnd('/'));
            }
            return Path.Combine(dir, "layout");
        }

        public static Process Start(string exe, params string[] args)
        {
            // Each path and argument is wrapped in double quotes so that spaces stay inside one
            // argument.
            StringBuilder line = new StringBuilder("\"" + exe + "\"");
            foreach (string arg in args)
            {
                line.Append(" \"" + arg + "\"");
            }
            ProcessStartInfo info = new ProcessStartInfo("mono", line.ToString());
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            info.RedirectStandardInput = true;
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            return Process.Start(info);
        }

        /// <summary>
        /// Output is gathered line by line: a service that a client spawns holds its output open.
        /// </summary>
        public static Result RunExe(string exe, params string[] args)
        {
            Process process = Start(exe, args);
            StringBuilder output = new StringBuilder();
            // The handler runs on another thread, hence the lock. A null Data value marks the end
            // of the stream and is skipped.
            process.OutputDataReceived += (s, e) => { if (e.Data != null) lock (output) output.AppendLine(e.Data); };
            process.BeginOutputReadLine();
            // The wait times out after two minutes; the process is then killed and the arguments
            // are reported in the TimeoutException.
            if (!process.WaitForExit(120000))
            {
                process.Kill();
                throw new TimeoutException(string.Join(" ", args));
            }
            // WaitForExit with a timeout does not wait for redirected output to drain. The short
            // sleep lets the last lines arrive without waiting on output that a spawned service
            // keeps open.
            Thread.Sleep(100);
            lock (output)
            {
                return new Result { Code = process.ExitCode, Output = output.ToString() };
            }
        }

        public static Result Run(params string[] args)
        {
            return RunExe(Exe, args);
        }

        public static string Shell(string command)
        {
            // Double quotes inside the command are escaped so that the whole command stays one
            // argument to sh -c.
            Process process = Process.Start(new ProcessStartInfo("/bin/sh", "-c \"" + command.Replace("\"", "\\\"") + "\"")
                { UseShellExecute = false, RedirectStandardOutput = true });
            // All output is read before waiting, so a full pipe cannot block the child.
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return output;
        }

        public static string NewDevice(string type = "Vita", string state = "on", string id = "DEV0001")
        {
            string guid = Guid.NewGuid().ToString();
            string dir = Path.Combine(Layout, "devices", guid);
            Directory.CreateDirectory(dir);
            // The file holds one line such as "Vita on DEV0001\n"; the tests read the same fields
            // back through -list_devices and -get_device_file.
            File.WriteAllText(Path.Combine(dir, "device.txt"), type + " " + state + " " + id + "\n");
            lock (Devices) Devices.Add(dir);
            return guid;
        }

        public static string DeviceDir(string guid)
        {
            return Path.Combine(Layout, "devices", guid);
        }

        public static string TempDir()
        {
            // The name is a 32-hex-digit GUID, so directories never collide. They are not deleted
            // afterwards.
            string dir = Path.Combine(Path.GetTempPath(), "psmdevice-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        public static bool ServiceListens()
        {
            try
            {
                // Any successful TCP connect counts as listening; only a SocketException counts as
                // not listening.
                new TcpClient(HostName, Port).Close();
                return true;
            }
            catch (SocketException)
            {
                return false;
            }
        }

        public static void WaitFor(Func<bool> condition, string what)
        {
            bool done = condition();
            // The condition is checked once, then up to 300 more times 100 ms apart, which is
            // about 30 seconds, before the assertion fails with the given message.
            for (int i = 0; i < 300 && !done; i++)
            {
                Thread.Sleep(100);
                done = condition();
            }
            Assert.True(done, what);
        }

        public static void RemoveDevices()
        {
            lock (Devices)
            {
                foreach (string dir in Devices)
                {
                    // Deletion is recursive, so any files the commands wrote inside a device
                    // directory go with it.
                    Directory.Delete(dir, true);
                }
                Devices.Clear();
            }
        }
    }

    /// <summary>
    /// One service for the whole run, started with its own output so that the clients' output
    /// ends with them; stopped with -kill_service.
    /// </summary>
    public class ServiceFixture : IDisposable
    {
        public ServiceFixture()
        {
            // The exe path is passed in as $0. Exec makes mono replace the shell. Sending both
            // output streams to /dev/null keeps the service from holding a test's pipes open.
            ProcessStartInfo info = new ProcessStartInfo("/bin/sh", "-c 'exec mono \"$0\" -run_as_server >/dev/null 2>&1' \"" + Program.Exe + "\"");
            info.UseShellExecute = false;
            info.WorkingDirectory = Program.ExeDir;
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            Process.Start(info);
            // The constructor blocks until the port accepts connections, so no test starts before
            // the service is up.
            Program.WaitFor(Program.ServiceListens, "the service listens");
        }

        public void Dispose()
        {
            // The service is stopped through the client command before any devices left behind are
            // removed.
            Program.Run("-kill_service");
            Program.RemoveDevices();
        }
    }

    /// <summary>
    /// Removes the devices that a test made: the device list holds only Utility.DEVICE_NUM.
    /// </summary>
    public class DeviceTest : IDisposable
    {
        /// <summary>
        /// xUnit makes a new test class instance for each test and disposes it afterwards, so the
        /// devices are removed after every test.
        /// </summary>
        public void Dispose()
        {
            Program.RemoveDevices();
        }
    }

    /// <summary>
    /// This binds the name "Program" to one ServiceFixture that every class marked
    /// [Collection("Program")] shares.
    /// </summary>
    [CollectionDefinition("Program")]
    public class ProgramCollection : ICollectionFixture<ServiceFixture>
    {
    }
}
