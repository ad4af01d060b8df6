/*
 * Runs the device service: a TCP listener on localhost accepts connections, and each connection is
 * served on a background thread. That thread reads one command type, reads the command's arguments
 * in a fixed order, calls the matching PsmDeviceFuncBinding function and writes back what it
 * returns. The listener and the Stopped flag are shared by every thread. A KillService request
 * sets Stopped and stops the listener, which makes the blocked accept fail and ends the loop.
 * GetLog holds its connection open while it streams, and DebugFwd hands its work to a thread that
 * outlives the connection.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using PsmDeviceDll;

namespace PsmDeviceExe
{
    /// <summary>
    /// The background service (-run_as_server). It listens on HostName:Port, serves each
    /// connection on a thread of its own, reads a request in the order the ClientCommand handler
    /// writes it, calls the device library and answers in the form that handler reads.
    /// </summary>
    class PsmDeviceServer
    {
        public const string HostName = "localhost";
        /// <summary>
        /// Fixed port: a second instance finds it taken in XMain and exits quietly, which is what
        /// lets only one service run.
        /// </summary>
        public const int Port = 50010;

        /// <summary>
        /// Size of the buffers that log lines and error texts are read into.
        /// </summary>
        const int TEXT_SIZE = 4096;

        /// <summary>
        /// Created in XMain; the KillService handler stops it from a connection thread to break the
        /// accept loop.
        /// </summary>
        static TcpListener Listener = null;
        /// <summary>
        /// Volatile because a connection thread writes it while the accept loop on the main thread
        /// reads it.
        /// </summary>
        static volatile bool Stopped = false;

        /// <summary>
        /// Returns 0 on every path, whether the service ran, was killed or found its port already
        /// taken.
        /// </summary>
        public static int XMain(string[] args)
        {
            try
            {
                // PsmDeviceClient.FindServer knows the service by this priority. Only root may
                // raise it on Linux; a plain user's service runs without.
                Process.GetCurrentProcess().PriorityClass = ProcessPriorityClass.High;
            }
            catch (Exception)
            {
            }

            // The binding is initialized before any other call into it, and the adb path is set
            // before any request can arrive.
            PsmDeviceFuncBinding.Initialize();
            string directory = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
            // The path is built relative to the entry assembly's folder; for a folder
            // C:\t\PsmDevice it becomes C:\t\PsmDevice\..\adb\adb.exe.
            PsmDeviceFuncBinding.SetAdbExePath(directory + @"\..\adb\adb.exe");

            try
            {
                // Only the first address that HostName resolves to is bound, so the service
                // listens on that one address alone.
                Listener = new TcpListener(Dns.GetHostAddresses(HostName)[0], Port);
                Listener.Start();
            }
            catch (SocketException)
            {
                // The port is taken: another service runs, and this one leaves without a word,
                // since what it prints lands in the console of the client that started it.
                return 0;
            }

            // After KillService calls Listener.Stop, the blocked AcceptTcpClient throws, the catch
            // stays quiet because Stopped is set, and this test then ends the loop.
            while (!Stopped)
            {
                try
                {
                    TcpClient client = Listener.AcceptTcpClient();
                    // client is declared inside the loop body, so each lambda captures its own
                    // connection and not a shared variable.
                    Thread thread = new Thread(() => Serve(client));
                    // Open log streams do not keep the process alive once KillService returns.
                    thread.IsBackground = true;
                    thread.Start();
                }
                catch (Exception e)
                {
                    // Once Stopped is set, the exception is the expected result of Listener.Stop
                    // and is not printed.
                    if (!Stopped)
                    {
                        Console.WriteLine(e.ToString());
                    }
                }
            }
            return 0;
        }

        /// <summary>
        /// Serves exactly one request per connection between Begin and End, and the finally block
        /// closes the client however the request ends. A type that no case matches gets no reply
        /// before End. Any exception, such as a malformed request, ends only this connection, and
        /// the accept loop keeps serving others.
        /// </summary>
        static void Serve(TcpClient client)
        {
            NetworkStream stream = client.GetStream();
            SocketStream socket = new SocketStream("PsmDeviceServer");
            try
            {
                socket.Begin(stream);
                // The first int on the wire picks the command; everything after it is read by that
                // command's case.
                PsmDeviceDll.Type type = (PsmDeviceDll.Type)socket.ReadInt();
                switch (type)
                {
                    case PsmDeviceDll.Type.ListDevices:
                        ListDevices(socket);
                        break;
                    case PsmDeviceDll.Type.ListApplications:
                        ListApplications(socket, socket.ReadGuid());
                        break;
                    case PsmDeviceDll.Type.Install:
                        // C# evaluates arguments left to right, so the order of the Read calls in
                        // an argument list is the wire order: here the GUID, then two strings.
                        socket.WriteInt(PsmDeviceFuncBinding.Install(socket.ReadGuid(), socket.ReadString(), socket.ReadString()));
                        break;
                    case PsmDeviceDll.Type.Uninstall:
                        socket.WriteInt(PsmDeviceFuncBinding.Uninstall(socket.ReadGuid(), socket.ReadString()));
                        break;
                    case PsmDeviceDll.Type.Launch:
                        // Flag 1: the end-of-log text follows.
                        socket.WriteInt(PsmDeviceFuncBinding.Launch(socket.ReadGuid(), socket.ReadString(), socket.ReadString(), socket.ReadString(),
                                                                    socket.ReadString(), socket.ReadString(),
                                                                    (socket.ReadInt() == 1) ? socket.ReadString() : null));
                        break;
                    case PsmDeviceDll.Type.LaunchUnity:
                    {
                        Guid guid = socket.ReadGuid();
                        string appName = socket.ReadString();
                        // The count comes before the strings; a negative count makes the array
                        // allocation throw OverflowException, which the catch below reports.
                        string[] argv = new string[socket.ReadInt()];
                        for (int i = 0; i < argv.Length; ++i)
                        {
                            argv[i] = socket.ReadString();
                        }
                        socket.WriteInt(PsmDeviceFuncBinding.LaunchUnity(guid, appName, argv.Length, argv));
                        break;
                    }
                    case PsmDeviceDll.Type.LaunchDev:
                        // As with Launch, the int 1 means one more string follows; any other value
                        // passes null.
                        socket.WriteInt(PsmDeviceFuncBinding.LaunchDev(socket.ReadGuid(), socket.ReadString(),
                                                                       (socket.ReadInt() == 1) ? socket.ReadString() : null));
                        break;
                    case PsmDeviceDll.Type.Kill:
                        socket.WriteInt(PsmDeviceFuncBinding.Kill(socket.ReadGuid()));
                        break;
                    case PsmDeviceDll.Type.GetDeviceSeed:
                        socket.WriteInt(PsmDeviceFuncBinding.GetDeviceSeed(socket.ReadGuid(), socket.ReadString()));
                        break;
                    case PsmDeviceDll.Type.GetDeviceFile:
                        socket.WriteInt(PsmDeviceFuncBinding.GetDeviceFile(socket.ReadGuid(), socket.ReadString(), socket.ReadString()));
                        break;
                    case PsmDeviceDll.Type.DelDeviceFile:
                        socket.WriteInt(PsmDeviceFuncBinding.DelDeviceFile(socket.ReadGuid(), socket.ReadString()));
                        break;
                    case PsmDeviceDll.Type.SetAppExeKey:
                        socket.WriteInt(PsmDeviceFuncBinding.SetAppExeKey(socket.ReadGuid(), socket.ReadString()));
                        break;
                    case PsmDeviceDll.Type.ExistAppExeKey:
                        socket.WriteInt(PsmDeviceFuncBinding.ExistAppExeKey(socket.ReadGuid(), socket.ReadString(), socket.ReadString(), socket.ReadString()));
                        break;
                    case PsmDeviceDll.Type.GetPsmAppStatus:
                        socket.WriteInt(PsmDeviceFuncBinding.GetPsmAppStatus(socket.ReadGuid()));
                        break;
                    case PsmDeviceDll.Type.RequestEndPsmApp:
                        socket.WriteInt(PsmDeviceFuncBinding.RequestEndPsmApp(socket.ReadGuid(), socket.ReadString()));
                        break;
                    case PsmDeviceDll.Type.ResponseEndPsmApp:
                        // Wire order for this command is GUID, int, string.
                        socket.WriteInt(PsmDeviceFuncBinding.ResponseEndPsmApp(socket.ReadGuid(), socket.ReadInt(), socket.ReadString()));
                        break;
                    case PsmDeviceDll.Type.ClearLog:
                        socket.WriteInt(PsmDeviceFuncBinding.ClearLog(socket.ReadGuid()));
                        break;
                    case PsmDeviceDll.Type.AgentVersion:
                        socket.WriteInt(PsmDeviceFuncBinding.GetAgentVersion(socket.ReadGuid()));
                        break;
                    case PsmDeviceDll.Type.GetErrStr:
                    {
                        // The capacity and the size passed to GetErrStr are the same TEXT_SIZE, so
                        // the text cannot outgrow the builder.
                        StringBuilder text = new StringBuilder(TEXT_SIZE);
                        int result = PsmDeviceFuncBinding.GetErrStr(socket.ReadGuid(), text, TEXT_SIZE);
                        // The text goes out before the result code, so the reader must take the
                        // string first and then the int.
                        socket.WriteString(text.ToString());
                        socket.WriteInt(result);
                        break;
                    }
                    case PsmDeviceDll.Type.GetLog:
                        // GetLog gets the TcpClient itself because it polls the raw socket to
                        // learn when the client has finished.
                        GetLog(client, socket);
                        break;
                    case PsmDeviceDll.Type.DebugFwd:
                        DebugFwd(socket);
                        break;
                    case PsmDeviceDll.Type.KillService:
                        // The reply is sent before the listener stops. Stopped is set before Stop
                        // so that the accept loop's exception is silenced.
                        socket.WriteInt(ConstCommand.SCE_OK);
                        Stopped = true;
                        Listener.Stop();
                        break;
                }
                // For GetLog this runs only after the client has sent its end or gone away.
                socket.End();
            }
            catch (Exception e)
            {
                Console.WriteLine(e.ToString());
            }
            finally
            {
                client.Close();
            }
        }

        /// <summary>
        /// A line per device: GUID, Vita or Android, on or off, device id.
        /// </summary>
        static void ListDevices(SocketStream socket)
        {
            // The array is sized to the maximum device count, and the binding's return value is
            // the number of entries filled or an error code.
            ScePsmDevice[] devices = new ScePsmDevice[Utility.DEVICE_NUM];
            WriteList(socket, PsmDeviceFuncBinding.ListDevices(devices),
                      i => String.Format("{0}\t{1}\t{2}\t{3}", devices[i].guid, devices[i].type,
                                         (devices[i].online != 0) ? "on" : "off",
                                         Utility.SafeConvertCharArrayToString(devices[i].deviceID)));
        }

        /// <summary>
        /// A line per application: name, size in bytes.
        /// </summary>
        static void ListApplications(SocketStream socket, Guid guid)
        {
            // As in ListDevices, the return value is the filled count or an error code, and only
            // that many entries are formatted.
            ScePsmApplication[] apps = new ScePsmApplication[Utility.APPLICATION_NUM];
            WriteList(socket, PsmDeviceFuncBinding.ListApplications(guid, apps),
                      i => String.Format("{0}\t{1}", Utility.SafeConvertCharArrayToString(apps[i].name), apps[i].size));
        }

        /// <summary>
        /// Answers a ListData: num is the count or an error code, informations a line per entry.
        /// </summary>
        static void WriteList(SocketStream socket, int num, Func<int, string> line)
        {
            SocketStream.ListData list;
            list.num = num;
            // A negative num is an error code: it yields zero lines, while list.num still carries
            // the code to the client. For example, num = 3 formats entries 0, 1 and 2.
            string[] lines = new string[Math.Max(num, 0)];
            for (int i = 0; i < lines.Length; ++i)
            {
                lines[i] = line(i);
            }
            // Lines are joined with Environment.NewLine, so the separator follows the service's
            // platform, and no newline follows the last line.
            list.informations = String.Join(Environment.NewLine, lines);
            socket.WriteList(list);
        }

        /// <summary>
        /// Pushes each new device-log line until the client sends its end (the int 0) or goes
        /// away; either makes the socket readable.
        /// </summary>
        static void GetLog(TcpClient client, SocketStream socket)
        {
            Guid guid = socket.ReadGuid();
            // The same flag rule as Launch: the int 1 means a filter string follows.
            string filter = (socket.ReadInt() == 1) ? socket.ReadString() : null;
            // Log lines are written to the connection's network stream through LogBuff, not
            // through socket.
            LogBuff logBuff = new LogBuff(client.GetStream());
            StringBuilder line = new StringBuilder(TEXT_SIZE);
            // Poll with a zero timeout returns at once and is true when data is waiting or the
            // peer has closed. The loop ends then, and the end int itself is left unread.
            while (!client.Client.Poll(0, SelectMode.SelectRead))
            {
                // A return of 1 means a line was copied into line. Otherwise the loop sleeps 10 ms
                // rather than spinning on an empty log.
                if (PsmDeviceFuncBinding.GetLog(guid, filter, line, TEXT_SIZE) == 1)
                {
                    logBuff.PushLogData(line.ToString());
                }
                else
                {
                    Thread.Sleep(10);
                }
            }
        }

        /// <summary>
        /// Forwards a local port to the device's host transport on a thread of its own.
        /// </summary>
        static void DebugFwd(SocketStream socket)
        {
            // The GUID is read only to keep the wire order; its value is not used.
            socket.ReadGuid();
            // The port int comes first on the wire, then the string.
            HTListenerSender sender = new HTListenerSender(socket.ReadInt(), socket.ReadString());
            // The forwarding thread outlives this connection, and Terminate runs whether DoWork
            // returns or throws.
            Thread thread = new Thread(() =>
            {
                try
                {
                    sender.DoWork();
                }
                catch (Exception e)
                {
                    Console.WriteLine(e.ToString());
                }
                finally
                {
                    sender.Terminate();
                }
            });
            thread.IsBackground = true;
            thread.Start();
            // OK is sent as soon as the thread has started, before the forward is listening, so
            // clients have to retry their connect.
            socket.WriteInt(ConstCommand.SCE_OK);
        }
    }
}
