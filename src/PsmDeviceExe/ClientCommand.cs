/*
 * Runs the client side of a device command-line tool, one public static method per command, each
 * with the shape of the Command delegate so they can be held in one table. Each command checks the
 * argument count, then either sends a request over the given TCP connection and reads the reply,
 * or calls a library function locally. It then prints "result[type] = text" and returns the code.
 * A socket exchange is always a Begin, writes, End block followed by a Begin, reads, End block on
 * the same stream, and the field order must match what the other side reads. WaitForDevice and
 * RunApp instead poll a child process that lists devices and parse its tab-separated output.
 * GetLog and RunApp run worker threads kept in the static logInfo and devInfo fields, and
 * CheckProcess uses a named mutex and a dialog to stop one of two groups of running processes.
 */
using System;
using System.Linq;
using System.Text;

using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using PsmDeviceDll;

namespace PsmDeviceExe
{
    /// <summary>
    /// Every public command returns an int code that is passed to CommandError.GetString for
    /// display. When args has the wrong length, each command prints the count and returns the code
    /// it started with. args[0] is the command name itself, so "2 arguments" means the name plus
    /// one value. The tcp connection is used only by the commands that talk to the other side;
    /// local commands and the polling commands ignore it.
    /// </summary>
    public class ClientCommand
    {
        /// <summary> ログ取得スレッド情報 </summary>
        private struct LogInfo
        {
            /// <summary>
            /// Worker whose DoWork runs on the thread below; GetLog polls its getLogExit flag and
            /// stops reading log messages once that flag turns true.
            /// </summary>
            public LogWorker worker;
            /// <summary>
            /// Thread running the worker's DoWork; GetLog starts it just after it sends the log
            /// request and keeps no other handle to it.
            /// </summary>
            public Thread thread;
        }
        /// <summary> デバイス情報(ゲーム終了を検出する為のスレッド) </summary>
        private struct DevInfo
        {
            /// <summary>
            /// Checker built in RunApp from the connected device guid and the log child process;
            /// RunApp sets its Exit flag when the end marker appears, and its getDevExit result
            /// ends RunApp's log loop.
            /// </summary>
            public DevChecker checker;
            /// <summary>
            /// Thread running the checker's DoWork; RunApp joins it after the log loop so
            /// monitoring ends only after the checker has finished.
            /// </summary>
            public Thread thread;
        }
        /// <summary> ログ取得スレッド情報 </summary>
        private static LogInfo logInfo;
        /// <summary> デバイス情報(ゲーム終了を検出する為のスレッド) </summary>
        private static DevInfo devInfo;

        /// <summary> 
        /// プロセスの多重起動防止用 Mutex
        /// </summary>
        private static System.Threading.Mutex _mutex;

        /// <summary>
        /// デバイス接続リストの取得
        /// </summary>
        /// <param name="args">全引数</param>
        /// <param name="tcp">ソケット</param>
        /// <returns>エラーコード</returns>
        public static int ListDevices(ref String[] args, System.Net.Sockets.TcpClient tcp)
        {
            // Starting code, returned unchanged when the argument count is wrong; it is replaced
            // by the list count, or by -1 if an exception is thrown.
            int result = -2147418095;
            try
            {
                // Sent as the first int of the request so the other side knows which fields
                // follow; here no other fields follow.
                PsmDeviceDll.Type type = PsmDeviceDll.Type.ListDevices;
                // Only the command name is allowed, because the device list is not tied to a
                // device guid.
                if (args.Length == 1)
                {
                    // ストリーム
                    System.Net.Sockets.NetworkStream stream = tcp.GetStream();

                    // データ転送
                    Utility.Socket.Begin(stream);
                    // The request is this one int; unlike the per-device commands, it carries no
                    // guid.
                    Utility.Socket.WriteInt((int)type);
                    Utility.Socket.End();

                    // サーバー側からの結果が帰って来るまで待つ
                    Utility.Socket.WaitReceiveData(stream);

                    // 結果
                    Utility.Socket.Begin(stream);
                    // ReadList yields num, the device count or a negative error code, and
                    // informations, the text with one line per device.
                    SocketStream.ListData listdata = Utility.Socket.ReadList();
                    Utility.Socket.End();

                    // A negative num is printed as an error text. Any other value is printed as a
                    // bare number followed by the list, e.g. "2" and then two lines. WaitForDevice
                    // and RunApp read the output of a child process started with
                    // PsmDeviceClient.ArgListDevices as a count line followed by that many
                    // tab-separated lines.
                    result = listdata.num;
                    if (result < 0)
                    {
                        Console.WriteLine(String.Format("result[{0}] = {1}", type, PsmDeviceDll.CommandError.GetString(result)));
                    }
                    else
                    {
                        Console.WriteLine(result);
                        Console.WriteLine(listdata.informations);

                        // ログに出力する為の情報
                        PsmDeviceFuncBinding.WriteLogFile(new Guid(), String.Format(" {0}\n", result));
                        // StringSplitOptions.None keeps empty entries, so text ending in a newline
                        // yields a last empty element, which is still logged as a line holding
                        // only a space.
                        String[] array = listdata.informations.Split(new[] { Environment.NewLine }, StringSplitOptions.None);
                        for (int i = 0; i < array.Length; ++i)
                        {
                            PsmDeviceFuncBinding.WriteLogFile(new Guid(), String.Format(" {0}", array[i]));
                        }
                    }
                }
                else
                {
                    // Uses the format overload of Console.WriteLine directly, and prints the same
                    // text as the String.Format calls in the other commands.
                    Console.WriteLine("Unexpected number of arguments : {0} num = {1}", args[0], args.Length);
                }
            }
            catch (System.Exception exception)
            {
                // Any failure, including one inside a read, is printed with its stack trace.
                Console.WriteLine(exception.ToString());
                // Closes the socket session begun in the try block, so a failed exchange does not
                // leave it open for the next command.
                Utility.Socket.End();
                // -1 replaces whatever count or code was set before the failure.
                result = -1;
            }
            return result;
        }
        /// <summary>
        /// デバイス接続リストが取得出来るまでループ
        /// </summary>
        /// <param name="args">全引数</param>
        /// <param name="tcp">ソケット</param>
        /// <returns>エラーコード</returns>
        public static int WaitForDevice(ref String[] args, System.Net.Sockets.TcpClient tcp)
        {
            // Starting code, returned when the argument count is wrong.
            int result = -2147418095;
            PsmDeviceDll.Type type = PsmDeviceDll.Type.WaitForDevice;
            // Accepts the guid alone, the guid plus an interval, or the guid, interval and
            // timeout, both numbers in milliseconds.
            if (args.Length == 2 ||args.Length == 3 || args.Length == 4)
            {
                tcp.GetStream();

                // A non-zero code so the polling loop below runs at least once; only a matching
                // device line sets result to 0.
                result = -2147418096;

                // guid
                Guid guid = new Guid(args[1]);

                // sleep時間
                uint sleep = 100;
                // The interval defaults to 100 ms when it is not given.
                if (args.Length >= 3)
                {
                    // TryParse sets sleep to 0 when it fails, so after the message polling
                    // continues with no pause between rounds.
                    if (!UInt32.TryParse(args[2], out sleep))
                    {
                        Console.WriteLine(String.Format("2nd argument must be a number : {0}", args[2]));
                    }
                }

                // timeout時間
                int timeout = -1;
                // A timeout of -1, the default, means poll until a device is found.
                if (args.Length == 4)
                {
                    // On failure TryParse sets timeout to 0, which is not -1, so the timeout check
                    // below fires after the first round.
                    if (!Int32.TryParse(args[3], out timeout))
                    {
                        Console.WriteLine(String.Format("3rd argument must be a number : {0}", args[3]));
                    }
                }

                // 出力文字列
                String str = String.Format(">>> Wait for device...\nGuid: {0}\nInterval: {1} ms\nTimeout: {2}",
                                            guid, sleep, timeout == -1 ? "-1 (INFINITY)" : String.Format("{0} ms", timeout));
                // Shows the guid, interval and timeout actually in use, after any parse failure
                // has changed them.
                Console.WriteLine(str);

                // Polling処理
                uint count = 0;
                // Each round starts a fresh child process to list devices; the loop ends when a
                // match sets result to 0 or when the timeout code is set.
                while (result != 0)
                {
                    try
                    {
                        // デバイス取得
                        System.Diagnostics.Process console = Utility.CmdStart(Utility.CommandType.PsmDevice, PsmDeviceClient.ArgListDevices, true, false);

                        // 接続デバイス
                        String conNum = console.StandardOutput.ReadLine();
                        // No first line means nothing was listed this round; the loop sleeps and
                        // tries again.
                        if (!String.IsNullOrEmpty(conNum))
                        {
                            // デバイス数
                            int num = Int32.Parse(conNum);

                            for (int i = 0; i < num; ++i)
                            {
                                // デバイスリスト取得(一行づつ取得)
                                String data = console.StandardOutput.ReadLine();

                                // デバイスリストを区切る
                                String[] device = data.Split('\t');

                                // A "Vita" line must show "on" in field 2 as well as the requested
                                // guid, while an "Android" line matches on the guid alone; other
                                // type texts are skipped.
                                if (device[1] == "Vita")
                                {
                                    // PS Vita
                                    Guid deviceGuid = new Guid(device[0]);

                                    // 接続する判定
                                    if (device[2] == "on" && deviceGuid == guid)
                                    {
                                        // 見つかった
                                        result = 0;
                                        // Leaves only the device loop; any lines not yet read are
                                        // dropped when CmdEnd closes the child process.
                                        break;
                                    }
                                }
                                else if (device[1] == "Android")
                                {
                                    // Android
                                    Guid deviceGuid = new Guid(device[0]);

                                    // Guid名
                                    if (deviceGuid == guid)
                                    {
                                        // 見つかった
                                        result = 0;
                                        break;
                                    }
                                }
                            }
                        }

                        // ストリーム閉じる
                        Utility.CmdEnd(console);
                    }
                    catch (System.Exception exception)
                    {
                        // Parse and process errors are printed and do not stop polling.
                        Console.WriteLine(exception.ToString());
                    }

                    // 待ち時間
                    Thread.Sleep((int)sleep);

                    // Timeoutチェック
                    if (timeout != -1)
                    {
                        // count grows by the interval after each check. With timeout 250 and
                        // interval 100, checks see count 0, 100 and 200 and pass, count then
                        // reaches 300, and the fourth round's check sets the timeout code and
                        // leaves the loop.
                        if (timeout <= count)
                        {
                            result = -2147418102;
                            break;
                        }
                        count += sleep;
                    }
                }
                // Prints the final code: 0 when a device matched, the timeout code, or the
                // starting non-zero code.
                Console.WriteLine(String.Format("result[{0}] = {1}", type, PsmDeviceDll.CommandError.GetString(result)));
            }
            else
            {
                Console.WriteLine(String.Format("Unexpected number of arguments : {0} num = {1}", args[0], args.Length));
            }

            return result;
        }
        /// <summary>
        /// PS Vitaに psmからインストールしたPlayStation Mobile Applicationをインストール
        /// </summary>
        /// <param name="args">全引数</param>
        /// <param name="tcp">ソケット</param>
        /// <returns>エラーコード</returns>
        public static int Install(ref String[] args, System.Net.Sockets.TcpClient tcp)
        {
            // Starting code, returned when the argument count is wrong.
            int result = -2147418095;
            PsmDeviceDll.Type type = PsmDeviceDll.Type.Install;
            // Needs the device guid plus two strings, which are sent in the order given.
            if (args.Length == 4)
            {
                System.Net.Sockets.NetworkStream stream = tcp.GetStream();

                Utility.Socket.Begin(stream);
                // Request layout: type, guid, then args[2] and args[3]; the other side must read
                // the fields in this order.
                Utility.Socket.WriteInt((int)type);
                Utility.Socket.WriteGuid(args[1]);
                Utility.Socket.WriteString(args[2]);
                Utility.Socket.WriteString(args[3]);
                Utility.Socket.End();

                Utility.Socket.Begin(stream);
                // The reply is a single int code, read without WaitReceiveData, so ReadInt itself
                // waits for the data.
                result = Utility.Socket.ReadInt();
                Console.WriteLine(String.Format("result[{0}] = {1}", type, PsmDeviceDll.CommandError.GetString(result)));
                Utility.Socket.End();
            }
            else
            {
                Console.WriteLine(String.Format("Unexpected number of arguments : {0} num = {1}", args[0], args.Length));
            }
            return result;
        }
        /// <summary>
        /// PS Vitaからインストールした PlayStation Mobile Applicationをアンストール
        /// </summary>
        /// <param name="args">全引数</param>
        /// <param name="tcp">ソケット</param>
        /// <returns>エラーコード</returns>
        public static int Uninstall(ref String[] args, System.Net.Sockets.TcpClient tcp)
        {
            // Starting code, returned when the argument count is wrong.
            int result = -2147418095;
            PsmDeviceDll.Type type = PsmDeviceDll.Type.Uninstall;
            // Needs the device guid plus one string.
            if (args.Length == 3)
            {
                System.Net.Sockets.NetworkStream stream = tcp.GetStream();

                Utility.Socket.Begin(stream);
                // Request layout: type, guid, args[2].
                Utility.Socket.WriteInt((int)type);
                Utility.Socket.WriteGuid(args[1]);
                Utility.Socket.WriteString(args[2]);
                Utility.Socket.End();

                Utility.Socket.Begin(stream);
                // One int reply holds the code.
                result = Utility.Socket.ReadInt();
                Console.WriteLine(String.Format("result[{0}] = {1}", type, PsmDeviceDll.CommandError.GetString(result)));
                Utility.Socket.End();
            }
            else
            {
                Console.WriteLine(String.Format("Unexpected number of arguments : {0} num = {1}", args[0], args.Length));
            }
            return result;
        }
        /// <summary>
        /// PS Vitaでインストールされた PlayStation Mobile Applicationを実行
        /// </summary>
        /// <param name="args">全引数</param>
        /// <param name="tcp">ソケット</param>
        /// <returns>エラーコード</returns>
        public static int Launch(ref String[] args, System.Net.Sockets.TcpClient tcp)
        {
            // Starting code, returned when the argument count is wrong.
            int result = -2147418095;
            PsmDeviceDll.Type type = PsmDeviceDll.Type.Launch;
            // Five fixed values after the name, then either nothing, one extra string, or two
            // extra strings.
            if (args.Length == 6 ||args.Length == 7 || args.Length == 8)
            {
                System.Net.Sockets.NetworkStream stream = tcp.GetStream();

                Utility.Socket.Begin(stream);
                Utility.Socket.WriteInt((int)type);
                Utility.Socket.WriteGuid(args[1]);
                Utility.Socket.WriteString(args[2]);
                Utility.Socket.WriteString(args[3]);
                Utility.Socket.WriteString(args[4]);
                // args[1] to args[5] always go first, in order, as a guid and four strings.
                Utility.Socket.WriteString(args[5]);
                // The sixth string and the int after it depend on the count. With 6 args the
                // string "False" and flag 0 are sent. With 7, args[6] and flag 0. With 8, args[6],
                // flag 1 and then args[7], so the flag tells the reader whether one more string
                // follows.
                if (args.Length == 6)
                {
                    Utility.Socket.WriteString("False");
                    Utility.Socket.WriteInt(0);
                }
                else if(args.Length == 8)
                {
                    Utility.Socket.WriteString(args[6]);
                    Utility.Socket.WriteInt(1);
                    Utility.Socket.WriteString(args[7]);
                }
                else
                {
                    Utility.Socket.WriteString(args[6]);
                    Utility.Socket.WriteInt(0);
                }
                Utility.Socket.End();

                Utility.Socket.Begin(stream);
                // One int reply holds the code.
                result = Utility.Socket.ReadInt();
                Console.WriteLine(String.Format("result[{0}] = {1}", type, PsmDeviceDll.CommandError.GetString(result)));
                Utility.Socket.End();
            }
            else
            {
                Console.WriteLine(String.Format("Unexpected number of arguments : {0} num = {1}", args[0], args.Length));
            }
            return result;
        }
        /// <summary>
        /// Unity用 PS Vitaでインストールされた PlayStation Mobile Applicationを実行
        /// </summary>
        /// <param name="args">全引数</param>
        /// <param name="tcp">ソケット</param>
        /// <returns>エラーコード</returns>
        public static int LaunchUnity(ref String[] args, System.Net.Sockets.TcpClient tcp)
        {
            // Starting code, returned when the argument count is wrong.
            int result = -2147418095;
            PsmDeviceDll.Type type = PsmDeviceDll.Type.LaunchUnity;
            // Needs at least the guid and one string; any further arguments are passed on as
            // launch parameters.
            if (args.Length >= 3)
            {
                System.Net.Sockets.NetworkStream stream = tcp.GetStream();

                Utility.Socket.Begin(stream);
                Utility.Socket.WriteInt((int)type);
                Utility.Socket.WriteGuid(args[1]);
                Utility.Socket.WriteString(args[2]);
                // The int gives how many parameter strings follow. With 3 args it is 0 and nothing
                // follows. With 5 args it is 2, followed by args[3] and args[4].
                if (args.Length == 3)
                {
                    Utility.Socket.WriteInt(0);
                }
                else
                {
                    // launchパラメータ数
                    Utility.Socket.WriteInt(args.Length-3);
                    for (int i = 3; i < args.Length; ++i)
                    {
                        Utility.Socket.WriteString(args[i]);
                    }
                }
                Utility.Socket.End();

                Utility.Socket.Begin(stream);
                // One int reply holds the code.
                result = Utility.Socket.ReadInt();
                Console.WriteLine(String.Format("result[{0}] = {1}", type, PsmDeviceDll.CommandError.GetString(result)));
                Utility.Socket.End();
            }
            else
            {
                Console.WriteLine(String.Format("Unexpected number of arguments : {0} num = {1}", args[0], args.Length));
            }
            return result;
        }
        /// <summary>
        /// PS Vitaで「Applicationアップロード」を実行して Applicationを起動する
        /// </summary>
        /// <param name="args">全引数</param>
        /// <param name="tcp">ソケット</param>
        /// <returns>エラーコード</returns>
        public static int LaunchDev(ref String[] args, System.Net.Sockets.TcpClient tcp)
        {
            // Starting code, returned when the argument count is wrong.
            int result = -2147418095;
            PsmDeviceDll.Type type = PsmDeviceDll.Type.LaunchDev;
            // Needs the guid and a string, with an optional third value. RunApp calls this command
            // with four arguments, so its end-of-log marker travels in the optional slot.
            if (args.Length == 3 || args.Length == 4)
            {
                System.Net.Sockets.NetworkStream stream = tcp.GetStream();

                Utility.Socket.Begin(stream);
                Utility.Socket.WriteInt((int)type);
                Utility.Socket.WriteGuid(args[1]);
                Utility.Socket.WriteString(args[2]);
                // Flag 1 followed by args[3] when the optional value is given, flag 0 and nothing
                // more when it is not.
                if (args.Length == 4)
                {
                    Utility.Socket.WriteInt(1);
                    Utility.Socket.WriteString(args[3]);

                }
                else
                {
                    Utility.Socket.WriteInt(0);
                }
                Utility.Socket.End();

                Utility.Socket.Begin(stream);
                // One int reply holds the code.
                result = Utility.Socket.ReadInt();
                Console.WriteLine(String.Format("result[{0}] = {1}", type, PsmDeviceDll.CommandError.GetString(result)));
                Utility.Socket.End();
            }
            else
            {
                Console.WriteLine(String.Format("Unexpected number of arguments : {0} num = {1}", args[0], args.Length));
            }
            return result;
        }
        /// <summary> 
        /// PS Vitaで実行中の PlayStation Mobile Applicationを強制終了する
        /// </summary>
        /// <param name="args">全引数</param>
        /// <param name="tcp">ソケット</param>
        /// <returns>エラーコード</returns>
        public static int Kill(ref String[] args, System.Net.Sockets.TcpClient tcp)
        {
            // Starting code, returned when the argument count is wrong.
            int result = -2147418095;
            PsmDeviceDll.Type type = PsmDeviceDll.Type.Kill;
            // Only the device guid is needed.
            if (args.Length == 2)
            {
                System.Net.Sockets.NetworkStream stream = tcp.GetStream();

                Utility.Socket.Begin(stream);
                Utility.Socket.WriteInt((int)type);
                Utility.Socket.WriteGuid(args[1]);
                Utility.Socket.End();

                Utility.Socket.Begin(stream);
                // One int reply holds the code.
                result = Utility.Socket.ReadInt();
                Console.WriteLine(String.Format("result[{0}] = {1}", type, PsmDeviceDll.CommandError.GetString(result)));
                Utility.Socket.End();
            }
            else
            {
                Console.WriteLine(String.Format("Unexpected number of arguments : {0} num = {1}", args[0], args.Length));
            }
            return result;
        }
        /// <summary>
        /// アプリケーションリストを取得する
        /// </summary>
        /// <param name="args">全引数</param>
        /// <param name="tcp">ソケット</param>
        /// <returns>エラーコード</returns>
        public static int ListApps(ref String[] args, System.Net.Sockets.TcpClient tcp)
        {
            // Starting code, returned when the argument count is wrong.
            int result = -2147418095;
            try
            {
                PsmDeviceDll.Type type = PsmDeviceDll.Type.ListApplications;
                // Works like ListDevices but names a device, so the guid follows the type in the
                // request.
                if (args.Length == 2)
                {
                    // ストリーム
                    System.Net.Sockets.NetworkStream stream = tcp.GetStream();

                    // データ転送
                    Utility.Socket.Begin(stream);
                    Utility.Socket.WriteInt((int)type);
                    Utility.Socket.WriteGuid(args[1]);
                    Utility.Socket.End();

                    // サーバー側からの結果が帰って来るまで待つ
                    Utility.Socket.WaitReceiveData(stream);

                    // 結果
                    Utility.Socket.Begin(stream);
                    // num holds the entry count or a negative error, and informations the listing
                    // text.
                    SocketStream.ListData listdata = Utility.Socket.ReadList();
                    Utility.Socket.End();

                    // A negative num is shown as an error text. Otherwise the count and listing
                    // are printed, then logged line by line with a leading space, as in
                    // ListDevices.
                    result = listdata.num;
                    if (result < 0)
                    {
                        Console.WriteLine(String.Format("result[{0}] = {1}", type, PsmDeviceDll.CommandError.GetString(result)));
                    }
                    else
                    {
                        Console.WriteLine(result);
                        Console.WriteLine(listdata.informations);

                        // ログに出力する為の情報
                        PsmDeviceFuncBinding.WriteLogFile(new Guid(), String.Format(" {0}\n", result));
                        // Empty entries are kept, so a trailing newline produces a last logged
                        // line with only a space.
                        String[] array = listdata.informations.Split(new[] { Environment.NewLine }, StringSplitOptions.None);
                        for (int i = 0; i < array.Length; ++i)
                        {
                            PsmDeviceFuncBinding.WriteLogFile(new Guid(), String.Format(" {0}", array[i]));
                        }
                    }
                }
                else
                {
                    Console.WriteLine(String.Format("Unexpected number of arguments : {0} num = {1}", args[0], args.Length));
                }
            }
            catch (System.Exception exception)
            {
                Console.WriteLine(exception.ToString());
                Utility.Socket.End();
                // An exception anywhere in the exchange turns the result into -1 after the socket
                // session is closed.
                result = -1;
            }
            return result;
        }
        /// <summary>
        /// PublicKey,SwitchKey,DeviceKey取得
        /// </summary>
        /// <param name="args">全引数</param>
        /// <param name="tcp">ソケット</param>
        /// <returns>エラーコード</returns>
        public static int GetPubKey(ref String[] args, System.Net.Sockets.TcpClient tcp)
        {
            // Starting code, returned when the argument count is wrong.
            int result = -2147418095;
            PsmDeviceDll.Type type = PsmDeviceDll.Type.GetPubKey;
            // Runs locally through ExCmdPubUtil.GetPubKey; the tcp connection is not used.
            if (args.Length == 9)
            {
                // ディレクトリ作成
                MakeDir(args[1]);

                // ファイル生成
                result = PsmDeviceDll.ExCmdPubUtil.GetPubKey(ScePsmKeyType.DEVELOPER, args[1], args[2], args[3], args[4], args[5], args[6], args[7], args[8]);
                // These two elements are overwritten with "***" after the call. The array object
                // is the caller's own, so anything that reads args after this command sees the
                // masked values and not the originals.
                args[2] = "***";
                args[6] = "***";

                // The code printed is the one returned by the local call.
                Console.WriteLine(String.Format("result[{0}] = {1}", type, PsmDeviceDll.CommandError.GetString(result)));
            }
            else
            {
                Console.WriteLine(String.Format("Unexpected number of arguments : {0} num = {1}", args[0], args.Length));
            }
            return result;
        }
        /// <summary>
        /// PublicKey,SwitchKey,DeviceKey取得
        /// </summary>
        /// <param name="args">全引数</param>
        /// <param name="tcp">ソケット</param>
        /// <returns>エラーコード</returns>
        public static int GetPubKeyQA(ref String[] args, System.Net.Sockets.TcpClient tcp)
        {
            // Starting code, returned when the argument count is wrong.
            int result = -2147418095;
            PsmDeviceDll.Type type = PsmDeviceDll.Type.GetPubKeyQA;
            // Same eight values as GetPubKey; only the key type passed to the library differs,
            // SWQA here and DEVELOPER there.
            if (args.Length == 9)
            {
                // ディレクトリ作成
                MakeDir(args[1]);

                // ファイル生成
                result = PsmDeviceDll.ExCmdPubUtil.GetPubKey(ScePsmKeyType.SWQA, args[1], args[2], args[3], args[4], args[5], args[6], args[7], args[8]);
                // Masks the same two positions as GetPubKey once the call has used them.
                args[2] = "***";
                args[6] = "***";

                Console.WriteLine(String.Format("result[{0}] = {1}", type, PsmDeviceDll.CommandError.GetString(result)));
            }
            else
            {
                Console.WriteLine(String.Format("Unexpected number of arguments : {0} num = {1}", args[0], args.Length));
            }
            return result;
        }
        /// <summary>
        /// HOST_KDBG取得
        /// </summary>
        /// <param name="args">全引数</param>
        /// <param name="tcp">ソケット</param>
        /// <returns>エラーコード</returns>
        public static int GetHostKdbg(ref String[] args, System.Net.Sockets.TcpClient tcp)
        {
            // Starting code, returned when the argument count is wrong.
            int result = -2147418095;
            PsmDeviceDll.Type type = PsmDeviceDll.Type.GetHostKdbg;
            // Nine arguments, eight of them passed to ExCmdPubUtil.GetHostKdbg, which takes no key
            // type; runs locally without the socket.
            if (args.Length == 9)
            {
                // ディレクトリ作成
                MakeDir(args[1]);

                // ファイル生成
                result = PsmDeviceDll.ExCmdPubUtil.GetHostKdbg(args[1], args[2], args[3], args[4], args[5], args[6], args[7], args[8]);
                // args[2] and args[6] are masked after the call, as in the other local key
                // commands.
                args[2] = "***";
                args[6] = "***";

                Console.WriteLine(String.Format("result[{0}] = {1}", type, PsmDeviceDll.CommandError.GetString(result)));
            }
            else
            {
                Console.WriteLine(String.Format("Unexpected number of arguments : {0} num = {1}", args[0], args.Length));
            }
            return result;
        }
        /// <summary>
        /// Device Seedの取得
        /// </summary>
        /// <param name="args">全引数</param>
        /// <param name="tcp">ソケット</param>
        /// <returns>エラーコード</returns>
        public static int GetDeviceSeed(ref String[] args, System.Net.Sockets.TcpClient tcp)
        {
            // Starting code, returned when the argument count is wrong.
            int result = -2147418095;
            PsmDeviceDll.Type type = PsmDeviceDll.Type.GetDeviceSeed;
            // Needs the guid and a path; the path is sent to the other side and also used locally
            // below.
            if (args.Length == 3)
            {
                System.Net.Sockets.NetworkStream stream = tcp.GetStream();

                // ディレクトリ作成
                MakeDir(args[2]);

                Utility.Socket.Begin(stream);
                // Request layout: type, guid, args[2].
                Utility.Socket.WriteInt((int)type);
                Utility.Socket.WriteGuid(args[1]);
                Utility.Socket.WriteString(args[2]);
                Utility.Socket.End();

                Utility.Socket.Begin(stream);
                // One int reply holds the code.
                result = Utility.Socket.ReadInt();
                Console.WriteLine(String.Format("result[{0}] = {1}", type, PsmDeviceDll.CommandError.GetString(result)));
                Utility.Socket.End();
            }
            else
            {
                Console.WriteLine(String.Format("Unexpected number of arguments : {0} num = {1}", args[0], args.Length));
            }
            return result;
        }
        /// <summary>
        /// TARGET_KDBGを取得
        /// </summary>
        /// <param name="args">全引数</param>
        /// <param name="tcp">ソケット</param>
        /// <returns>エラーコード</returns>
        public static int GetTargetKdbg(ref String[] args, System.Net.Sockets.TcpClient tcp)
        {
            // Starting code, returned when the argument count is wrong.
            int result = -2147418095;
            PsmDeviceDll.Type type = PsmDeviceDll.Type.GetTargetKdbg;
            // Nine values after the name; the tenth library parameter is passed as null, where the
            // QA variant passes a value.
            if (args.Length == 10)
            {
                // ディレクトリ作成
                MakeDir(args[1]);

                // ファイル生成
                result = PsmDeviceDll.ExCmdPubUtil.GetTargetKdbg(ScePsmKeyType.DEVELOPER, args[1], args[2], args[3], args[4], args[5], args[6], args[7], args[8], args[9], null);
                // Masks args[2] and args[6] once the local call has used them.
                args[2] = "***";
                args[6] = "***";

                Console.WriteLine(String.Format("result[{0}] = {1}", type, PsmDeviceDll.CommandError.GetString(result)));
            }
            else
            {
                Console.WriteLine(String.Format("Unexpected number of arguments : {0} num = {1}", args[0], args.Length));
            }
            return result;
        }
        /// <summary>
        /// TARGET_KDBGを取得(QA版)
        /// </summary>
        /// <param name="args">全引数</param>
        /// <param name="tcp">ソケット</param>
        /// <returns>エラーコード</returns>
        public static int GetTargetKdbgQA(ref String[] args, System.Net.Sockets.TcpClient tcp)
        {
            // Starting code, returned when the argument count is wrong.
            int result = -2147418095;
            PsmDeviceDll.Type type = PsmDeviceDll.Type.GetTargetKdbgQA;
            // One more argument than GetTargetKdbg; args[10] fills the last parameter, and the key
            // type is SWQA.
            if (args.Length == 11)
            {
                // ディレクトリ作成
                MakeDir(args[1]);

                // ファイル生成
                result = PsmDeviceDll.ExCmdPubUtil.GetTargetKdbg(ScePsmKeyType.SWQA, args[1], args[2], args[3], args[4], args[5], args[6], args[7], args[8], args[9], args[10]);
                // Masks the same two positions as the other local key commands.
                args[2] = "***";
                args[6] = "***";

                Console.WriteLine(String.Format("result[{0}] = {1}", type, PsmDeviceDll.CommandError.GetString(result)));
            }
            else
            {
                  Console.WriteLine(String.Format("Unexpected number of arguments : {0} num = {1}", args[0], args.Length));
            }
            return result;
        }
        /// <summary>
        /// デバイスに Fileを送る
        /// </summary>
        /// <param name="args">全引数</param>
        /// <param name="tcp">ソケット</param>
        /// <returns>エラーコード</returns>
        public static int GetDeviceFile(ref String[] args, System.Net.Sockets.TcpClient tcp)
        {
            // Starting code, returned when the argument count is wrong.
            int result = -2147418095;
            PsmDeviceDll.Type type = PsmDeviceDll.Type.GetDeviceFile;
            // Needs the guid and two strings, sent in the order given.
            if (args.Length == 4)
            {
                System.Net.Sockets.NetworkStream stream = tcp.GetStream();

                Utility.Socket.Begin(stream);
                Utility.Socket.WriteInt((int)type);
                Utility.Socket.WriteGuid(args[1]);
                Utility.Socket.WriteString(args[2]);
                Utility.Socket.WriteString(args[3]);
                Utility.Socket.End();

                Utility.Socket.Begin(stream);
                // One int reply holds the code.
                result = Utility.Socket.ReadInt();
                Console.WriteLine(String.Format("result[{0}] = {1}", type, PsmDeviceDll.CommandError.GetString(result)));
                Utility.Socket.End();
            }
            else
            {
                Console.WriteLine(String.Format("Unexpected number of arguments : {0} num = {1}", args[0], args.Length));
            }
            return result;
        }
        /// <summary>
        /// デバイスの Fileを削除する
        /// </summary>
        /// <param name="args">全引数</param>
        /// <param name="tcp">ソケット</param>
        /// <returns>エラーコード</returns>
         public static int DelDeviceFile(ref String[] args, System.Net.Sockets.TcpClient tcp)
         {
            // Starting code, returned when the argument count is wrong.
            int result = -2147418095;
            PsmDeviceDll.Type type = PsmDeviceDll.Type.DelDeviceFile;
            // Needs the guid and one string.
            if (args.Length == 3)
            {
                System.Net.Sockets.NetworkStream stream = tcp.GetStream();

                Utility.Socket.Begin(stream);
                Utility.Socket.WriteInt((int)type);
                Utility.Socket.WriteGuid(args[1]);
                Utility.Socket.WriteString(args[2]);
                Utility.Socket.End();

                Utility.Socket.Begin(stream);
                // One int reply holds the code.
                result = Utility.Socket.ReadInt();
                Console.WriteLine(String.Format("result[{0}] = {1}", type, PsmDeviceDll.CommandError.GetString(result)));
                Utility.Socket.End();
            }
            else
            {
                Console.WriteLine(String.Format("Unexpected number of arguments : {0} num = {1}", args[0], args.Length));
            }
            return result;
        }
        /// <summary>
        /// Develop Signed存在チェック(デバイスチェック用)
        /// </summary>
        /// <param name="args">全引数</param>
        /// <param name="tcp">ソケット</param>
        /// <returns>エラーコード</returns>
        public static int ExistAppExeKey(ref String[] args, System.Net.Sockets.TcpClient tcp)
        {
            // Starting code, returned when the argument count is wrong.
            int result = -2147418095;
            PsmDeviceDll.Type type = PsmDeviceDll.Type.ExistAppExeKey;
            // Needs the guid and three strings, all sent as given.
            if (args.Length == 5)
            {
                System.Net.Sockets.NetworkStream stream = tcp.GetStream();

                Utility.Socket.Begin(stream);
                Utility.Socket.WriteInt((int)type);
                Utility.Socket.WriteGuid(args[1]);
                Utility.Socket.WriteString(args[2]);
                Utility.Socket.WriteString(args[3]);
                Utility.Socket.WriteString(args[4]);
                Utility.Socket.End();

                // Masked only after End, so the real value has already been written to the
                // request.
                args[4] = "***";

                Utility.Socket.Begin(stream);
                result = Utility.Socket.ReadInt();
                // A negative reply is printed as an error text; zero or more is printed as a bare
                // number for whoever reads the output.
                if (result < 0)
                {
                    Console.WriteLine(String.Format("result[{0}] = {1}", type, PsmDeviceDll.CommandError.GetString(result)));
                }
                else
                {
                    Console.WriteLine(result);
                }
                Utility.Socket.End();
            }
            else
            {
                Console.WriteLine(String.Format("Unexpected number of arguments : {0} num = {1}", args[0], args.Length));
            }
            return result;
        }
        /// <summary>
        /// Develop Signed存在チェック
        /// </summary>
        /// <param name="args">全引数</param>
        /// <param name="tcp">ソケット</param>
        /// <returns>エラーコード</returns>
        public static int CheckAppExeKey(ref String[] args, System.Net.Sockets.TcpClient tcp)
        {
            // Starting code, returned when the argument count is wrong.
            int result = -2147418095;
            // Uses the ExistAppExeKey type, so the request below has the same layout as
            // ExistAppExeKey: guid and three strings.
            PsmDeviceDll.Type type = PsmDeviceDll.Type.ExistAppExeKey;
            // Needs the guid, a string and four values that are used locally to derive an account
            // id.
            if (args.Length == 7)
            {
                System.Net.Sockets.NetworkStream stream = tcp.GetStream();

                String accountID = "";
                // Derives the account id locally from args[3] to args[6]. Any non-zero code skips
                // the request and is printed and returned as is.
                result = PsmDeviceDll.ExCmdPubUtil.GetAccountID(ref accountID, args[3], args[4], args[5], args[6]);
                if (result == 0)
                {
                    Utility.Socket.Begin(stream);
                    Utility.Socket.WriteInt((int)type);
                    Utility.Socket.WriteGuid(args[1]);
                    // The derived account id takes the first string slot, followed by args[2] and
                    // args[3].
                    Utility.Socket.WriteString(accountID);
                    Utility.Socket.WriteString(args[2]);
                    Utility.Socket.WriteString(args[3]);
                    Utility.Socket.End();

                    // args[3] is masked after it has been sent.
                    args[3] = "***";

                    Utility.Socket.Begin(stream);
                    result = Utility.Socket.ReadInt();
                }
                // As in ExistAppExeKey, negative codes are printed as text and others as a number,
                // whether they came from the local step or the reply.
                if (result < 0)
                {
                    Console.WriteLine(String.Format("result[{0}] = {1}", type, PsmDeviceDll.CommandError.GetString(result)));
                }
                else
                {
                    Console.WriteLine(result);
                }
                // Runs on both paths, whether or not a request was sent.
                Utility.Socket.End();
            }
            else
            {
                Console.WriteLine(String.Format("Unexpected number of arguments : {0} num = {1}", args[0], args.Length));
            }
            return result;
        }
        /// <summary>
        /// Develop Signed送信
        /// </summary>
        /// <param name="args">全引数</param>
        /// <param name="tcp">ソケット</param>
        /// <returns>エラーコード</returns>
        public static int SetAppExeKey(ref String[] args, System.Net.Sockets.TcpClient tcp)
        {
            // Starting code, returned when the argument count is wrong.
            int result = -2147418095;
            PsmDeviceDll.Type type = PsmDeviceDll.Type.SetAppExeKey;
            // Needs the guid and one string.
            if (args.Length == 3)
            {
                System.Net.Sockets.NetworkStream stream = tcp.GetStream();

                Utility.Socket.Begin(stream);
                Utility.Socket.WriteInt((int)type);
                Utility.Socket.WriteGuid(args[1]);
                Utility.Socket.WriteString(args[2]);
                Utility.Socket.End();

                Utility.Socket.Begin(stream);
                // One int reply holds the code.
                result = Utility.Socket.ReadInt();
                Console.WriteLine(String.Format("result[{0}] = {1}", type, PsmDeviceDll.CommandError.GetString(result)));
                Utility.Socket.End();
            }
            else
            {
                Console.WriteLine(String.Format("Unexpected number of arguments : {0} num = {1}", args[0], args.Length));
            }
            return result;
        }
        /// <summary>
        /// PS Mobile Applicationのログの取得
        /// </summary>
        /// <param name="args">全引数</param>
        /// <param name="tcp">ソケット</param>
        /// <returns>エラーコード</returns>
        public static int GetLog(ref String[] args, System.Net.Sockets.TcpClient tcp)
        {
            // Starting code; this path never replaces it, so it is what the command returns after
            // streaming.
            int result = -2147418095;
            PsmDeviceDll.Type type = PsmDeviceDll.Type.GetLog;
            // Takes the guid and an optional filter string; RunApp passes a quoted filter and so
            // reaches the three-argument form.
            if (args.Length == 2 || args.Length == 3)
            {
                System.Net.Sockets.NetworkStream stream = tcp.GetStream();

                // ログ取得
                Utility.Socket.Begin(stream);
                Utility.Socket.WriteInt((int)type);
                Utility.Socket.WriteGuid(args[1]);
                // Flag 1 followed by the filter when it is given, flag 0 alone when it is not.
                if (args.Length == 3)
                {
                    Utility.Socket.WriteInt(1);
                    Utility.Socket.WriteString(args[2]);
                }
                else
                {
                    Utility.Socket.WriteInt(0);
                }
                Utility.Socket.End();

                // ログ取得設定値
                stream.ReadTimeout = 10;
                stream.WriteTimeout = 10;

                // Logスレッド
                logInfo.worker = new LogWorker();
                // The worker runs on its own thread; this thread ends streaming only when the
                // worker's getLogExit returns true.
                logInfo.thread = new Thread(new ThreadStart(logInfo.worker.DoWork));
                logInfo.thread.Start();
                // Each pass reads one string message and prints it. The loop ends through the
                // checks on getLogExit or through the break after the wait loop.
                while (true)
                {
                    try
                    {
                        // Waits for data while watching for exit. An exit with no data waiting
                        // leaves the outer loop too, so the end notice after it is still sent.
                        while (!stream.DataAvailable)
                        {
                            if (logInfo.worker.getLogExit())
                            {
                                break;
                            }
                            Thread.Sleep(1);
                        }
                        if (!stream.DataAvailable)
                        {
                            break;
                        }
                        // One message is read per Begin/End pair, so messages are taken one at a
                        // time as they arrive.
                        Utility.Socket.Begin(stream);
                        string log = Utility.Socket.ReadString();
                        Console.WriteLine(log);
                        Utility.Socket.End();
                    }
                    catch (System.IO.IOException)
                    {
                        // Timeoutの対策
                    }
                    // Checked again after each message, so an exit is seen even while data keeps
                    // arriving.
                    if (logInfo.worker.getLogExit())
                    {
                        break;
                    }
                    // A 1 ms pause between messages keeps the loop from spinning.
                    Thread.Sleep(1);
                }

                // A final int 0 tells the other side that reading has stopped; it is sent on every
                // exit from the loop.
                Utility.Socket.Begin(stream);
                // 終了通知
                Utility.Socket.WriteInt(0);
                Utility.Socket.End();
            }
            else
            {
                Console.WriteLine(String.Format("Unexpected number of arguments : {0} num = {1}", args[0], args.Length));
            }
            return result;
        }
        /// <summary>
        /// PS Mobile Applicationのログのクリア
        /// </summary>
        /// <param name="args">全引数</param>
        /// <param name="tcp">ソケット</param>
        /// <returns>エラーコード</returns>
        public static int ClearLog(ref String[] args, System.Net.Sockets.TcpClient tcp)
        {
            // Starting code, returned when the argument count is wrong.
            int result = -2147418095;
            PsmDeviceDll.Type type = PsmDeviceDll.Type.ClearLog;
            // Only the guid is needed.
            if (args.Length == 2)
            {
                System.Net.Sockets.NetworkStream stream = tcp.GetStream();

                Utility.Socket.Begin(stream);
                Utility.Socket.WriteInt((int)type);
                Utility.Socket.WriteGuid(args[1]);
                Utility.Socket.End();

                Utility.Socket.Begin(stream);
                // One int reply holds the code.
                result = Utility.Socket.ReadInt();
                Console.WriteLine(String.Format("result[{0}] = {1}", type, PsmDeviceDll.CommandError.GetString(result)));
                Utility.Socket.End();
            }
            else
            {
                Console.WriteLine(String.Format("Unexpected number of arguments : {0} num = {1}", args[0], args.Length));
            }
            return result;
        }
        /// <summary>
        /// PSMApplicationが最後に出力したエラー文字列の取得
        /// </summary>
        /// <param name="args">全引数</param>
        /// <param name="tcp">ソケット</param>
        /// <returns>エラーコード</returns>
        public static int GetErrStr(ref String[] args, System.Net.Sockets.TcpClient tcp)
        {
            // Starting code, returned when the argument count is wrong.
            int result = -2147418095;
            PsmDeviceDll.Type type = PsmDeviceDll.Type.GetErrStr;
            // Only the guid is needed.
            if (args.Length == 2)
            {
                System.Net.Sockets.NetworkStream stream = tcp.GetStream();

                Utility.Socket.Begin(stream);
                Utility.Socket.WriteInt((int)type);
                Utility.Socket.WriteGuid(args[1]);
                Utility.Socket.End();

                Utility.Socket.Begin(stream);
                // The reply holds a string and then an int, both read in one session; the string
                // is printed before the code.
                string errStr = Utility.Socket.ReadString();
                Console.WriteLine(errStr);

                result = Utility.Socket.ReadInt();
                Console.WriteLine(String.Format("result[{0}] = {1}", type, PsmDeviceDll.CommandError.GetString(result)));
                Utility.Socket.End();
            }
            else
            {
                Console.WriteLine(String.Format("Unexpected number of arguments : {0} num = {1}", args[0], args.Length));
            }
            return result;
        }
        /// <summary>
        /// バージョン情報の取得
        /// </summary>
        /// <param name="args">全引数</param>
        /// <param name="tcp">ソケット</param>
        /// <returns>エラーコード</returns>
        public static int Version(ref String[] args, System.Net.Sockets.TcpClient tcp)
        {
            // Starting code, returned when the argument count is wrong.
            int result = -2147418095;
            PsmDeviceDll.Type type = PsmDeviceDll.Type.Version;
            // Only the guid is needed.
            if (args.Length == 2)
            {
                System.Net.Sockets.NetworkStream stream = tcp.GetStream();

                Utility.Socket.Begin(stream);
                Utility.Socket.WriteInt((int)type);
                Utility.Socket.WriteGuid(args[1]);
                Utility.Socket.End();

                Utility.Socket.Begin(stream);
                // The reply int is returned as the result and also shown through
                // CommandError.GetString.
                result = Utility.Socket.ReadInt();
                Console.WriteLine(String.Format("result[{0}] = {1}", type, PsmDeviceDll.CommandError.GetString(result)));
                Utility.Socket.End();
            }
            else
            {
                Console.WriteLine(String.Format("Unexpected number of arguments : {0} num = {1}", args[0], args.Length));
            }
            return result;
        }
        /// <summary>
        /// 反対側のバージョン情報の取得
        /// </summary>
        /// <param name="args">全引数</param>
        /// <param name="tcp">ソケット</param>
        /// <returns>エラーコード</returns>
        public static int AgentVersion(ref String[] args, System.Net.Sockets.TcpClient tcp)
        {
            // Starting code, returned when the argument count is wrong.
            int result = -2147418095;
            PsmDeviceDll.Type type = PsmDeviceDll.Type.AgentVersion;
            // Only the guid is needed; the exchange has the same shape as Version with a different
            // type.
            if (args.Length == 2)
            {
                System.Net.Sockets.NetworkStream stream = tcp.GetStream();

                Utility.Socket.Begin(stream);
                Utility.Socket.WriteInt((int)type);
                Utility.Socket.WriteGuid(args[1]);
                Utility.Socket.End();

                Utility.Socket.Begin(stream);
                // One int reply, returned and printed like the other codes.
                result = Utility.Socket.ReadInt();
                Console.WriteLine(String.Format("result[{0}] = {1}", type, PsmDeviceDll.CommandError.GetString(result)));
                Utility.Socket.End();
            }
            else
            {
                Console.WriteLine(String.Format("Unexpected number of arguments : {0} num = {1}", args[0], args.Length));
            }
            return result;
        }
        /// <summary>
        /// debugチェック用
        /// </summary>
        /// <param name="args">全引数</param>
        /// <param name="tcp">ソケット</param>
        /// <returns>エラーコード</returns>
        public static int DebugFwd(ref String[] args, System.Net.Sockets.TcpClient tcp)
        {
            // Starting code, returned when the argument count is wrong.
            int result = -2147418095;
            PsmDeviceDll.Type type = PsmDeviceDll.Type.DebugFwd;
            // Needs the guid, a number and a string.
            if (args.Length == 4)
            {
                System.Net.Sockets.NetworkStream stream = tcp.GetStream();

                Utility.Socket.Begin(stream);
                Utility.Socket.WriteInt((int)type);
                Utility.Socket.WriteGuid(args[1]);
                int num = -1;
                // When parsing fails, TryParse sets num to 0, so 0 is sent rather than the -1
                // initializer, and the request still goes out.
                if (!Int32.TryParse(args[2], out num))
                {
                    Console.WriteLine(String.Format("2nd argument must be a number : {0}", args[2]));
                }
                // The number goes between the guid and the string; the reader must take the fields
                // in this order.
                Utility.Socket.WriteInt(num);
                Utility.Socket.WriteString(args[3]);
                Utility.Socket.End();

                Utility.Socket.Begin(stream);
                result = Utility.Socket.ReadInt();
                Console.WriteLine(String.Format("result[{0}] = {1}", type, PsmDeviceDll.CommandError.GetString(result)));
                Utility.Socket.End();
            }
            else
            {
                Console.WriteLine(String.Format("Unexpected number of arguments : {0} num = {1}", args[0], args.Length));
            }
            return result;
        }
        /// <summary>
        /// モニタリングモードで実行
        /// </summary>
        /// <param name="args">全引数</param>
        /// <param name="tcp">ソケット</param>
        /// <returns>エラーコード</returns>
        public static int RunApp(ref String[] args, System.Net.Sockets.TcpClient tcp)
        {
            // Starting code; it is returned for every path of this command.
            int result = -2147418095;

            // Needs the device guid and the application name; the tcp connection is not used.
            if (args.Length == 3)
            {
                Guid reqGuid = new Guid(args[1]);

                Guid conGuid = new Guid();
                bool beConnected = false;
                // Polls the device list every 100 ms until a line with status "on" and the
                // requested guid is found. Unlike WaitForDevice, there is no timeout.
                while (!beConnected)
                {
                    try
                    {
                        // 接続デバイス
                        System.Diagnostics.Process console = Utility.CmdStart(Utility.CommandType.PsmDevice, PsmDeviceClient.ArgListDevices, true, false);

                        // First line of the child's output is the device count; an empty line
                        // skips this round.
                        String conNum = console.StandardOutput.ReadLine();
                        if (!String.IsNullOrEmpty(conNum))
                        {
                            int num = Int32.Parse(conNum);
                            for (int i = 0; i < num; ++i)
                            {
                                String data = console.StandardOutput.ReadLine();

                                // デバイスリストを区切る
                                String[] device = data.Split('\t');

                                // Status is checked first, so the guid of a device that is not
                                // "on" is never parsed.
                                if (device[2] == "on")
                                {
                                    Guid deviceGuid = new Guid(device[0]);

                                    if (deviceGuid == reqGuid)
                                    {
                                        // Only "Vita" and "Android" types are accepted. Both set
                                        // beConnected, but only the "Android" branch leaves the
                                        // device loop; after the "Vita" branch the remaining lines
                                        // are still read, and the while loop ends after this round
                                        // either way.
                                        if (device[1] == "Vita")
                                        {
                                            beConnected = true;
                                            conGuid = deviceGuid;
                                            Console.WriteLine(String.Format(">>> Connect device...\nGuid: {0}\nDeviceType: {1}\nDeviceID: {2}", conGuid, device[1] ,device[3]));
                                        }
                                        else if (device[1] == "Android")
                                        {
                                            beConnected = true;
                                            conGuid = deviceGuid;
                                            Console.WriteLine(String.Format(">>> Connect device...\nGuid: {0}\nDeviceType: {1}\nDeviceID: {2}", conGuid, device[1], device[3]));
                                            break;
                                        }
                                    }
                                }
                            }
                        }
                        // ストリーム閉じる
                        Utility.CmdEnd(console);
                    }
                    catch (System.Exception exception)
                    {
                        Console.WriteLine(exception.ToString());
                    }

                    // The pause also runs after a successful round, before the loop condition is
                    // checked again.
                    Thread.Sleep(100);
                }

                if (conGuid != new Guid())
                {
                    // A fresh random Guid in the marker makes it unique for this run, e.g.
                    // "[device-guid]:END_OF_MESSAGE=other-guid", so it cannot match text from an
                    // earlier run in the log.
                    String endLogString = String.Format("[{0}]:END_OF_MESSAGE={1}", conGuid, Guid.NewGuid());
                    // launch
                    System.Diagnostics.Process launchconsole = Utility.CmdStart(Utility.CommandType.PsmDevice, String.Format("-launch_dev {0} {1} {2}", conGuid, args[2], endLogString), true, false);
                    Console.WriteLine(String.Format(">>> Launch...\nGuid: {0}\nAppName: {1}\nResult: {2}", conGuid, args[2], launchconsole.ExitCode));

                    // Monitoring starts only when the launch child exits with 0; otherwise only
                    // the launch process is closed.
                    if (launchconsole.ExitCode == 0)
                    {
                        // The quotes keep the filter as one argument, so "-get_log" receives three
                        // arguments and GetLog sends the filter with flag 1.
                        String filter = "\"-v time PSM:V *:S\"";
                        // Vitaからのログの取得
                        System.Diagnostics.Process logconsole = Utility.CmdStart(Utility.CommandType.PsmDevice, String.Format("-get_log {0} {1}", conGuid, filter), false, false);

                        // ゲームの特殊動作をチェック用
                        devInfo.checker = new DevChecker(conGuid, logconsole);
                        devInfo.thread = new Thread(new ThreadStart(devInfo.checker.DoWork));
                        devInfo.thread.Start();

                        Console.WriteLine(">>> Start Device Monitoring Mode");
                        Console.Write("\n");
                        // log取得
                        while (true)
                        {
                            // Null means the log child's output has ended, which also ends
                            // monitoring.
                            String displayLog = logconsole.StandardOutput.ReadLine();
                            if (displayLog == null)
                            {
                                break;
                            }
                            // Whitespace-only lines are dropped without printing, after a 1 ms
                            // pause.
                            if (displayLog.Trim() == "")
                            {
                                Thread.Sleep(1);
                                continue;
                            }

                            if (!String.IsNullOrEmpty(displayLog))
                            {
                                // The marker line is printed with the marker replaced by a visible
                                // banner, so the run's guid never reaches the console.
                                if (displayLog.IndexOf(endLogString) >= 0)
                                {
                                    // 終了検出
                                    string outStr = displayLog.Replace(endLogString, "---------------- END OF LOG ----------------");
                                    Console.WriteLine(outStr);

                                    // 終了分を返信
                                    System.Diagnostics.Process responseendconsole = Utility.CmdStart(Utility.CommandType.PsmDevice, String.Format("-response_end_psmapp {0} {1} {2}", conGuid, 0, "~$CompletedPsmApp"), true, false);
                                    Utility.CmdEnd(responseendconsole);

                                    //終了通知を判定用スレッドへ伝達
                                    devInfo.checker.Exit = true;
                                }
                                else
                                {
                                    Console.WriteLine(displayLog);
                                }
                            }

                            // After the marker has set Exit, the loop goes on printing lines until
                            // getDevExit reports true or the output ends.
                            Thread.Sleep(1);
                            if (devInfo.checker.getDevExit())
                            {
                                break;
                            }
                        }

                        Console.Write("\n");
                        // Waits for the checker thread to finish before the log process is closed
                        // by CmdEnd.
                        devInfo.thread.Join();

                        Console.WriteLine(">>> End Device Monitoring Mode");
                        // 結果
                        Utility.CmdEnd(logconsole);
                    }
                    // The launch process is closed last, whether or not monitoring ran.
                    Utility.CmdEnd(launchconsole);
                }
            }
            else
            {
                Console.WriteLine(String.Format("Unexpected number of arguments : {0} num = {1}", args[0], args.Length));
            }
            return result;
        }
        /// <summary>
        /// アプリケーションの無効化状態を取得
        /// </summary>
        /// <param name="args">全引数</param>
        /// <param name="tcp">ソケット</param>
        /// <returns>エラーコード</returns>
        public static int GetPsmAppStatus(ref String[] args, System.Net.Sockets.TcpClient tcp)
        {
            // Starting code, returned when the argument count is wrong.
            int result = -2147418095;
            PsmDeviceDll.Type type = PsmDeviceDll.Type.GetPsmAppStatus;

            try
            {
                // Only the guid is needed.
                if (args.Length == 2)
                {
                    // ストリーム
                    System.Net.Sockets.NetworkStream stream = tcp.GetStream();

                    // データ転送
                    Utility.Socket.Begin(stream);
                    Utility.Socket.WriteInt((int)type);
                    Utility.Socket.WriteGuid(args[1]);
                    Utility.Socket.End();

                    // サーバー側からの結果が帰って来るまで待つ
                    Utility.Socket.WaitReceiveData(stream);

                    // 結果
                    Utility.Socket.Begin(stream);
                    // The reply int is both the status and the returned code.
                    result = Utility.Socket.ReadInt();
                    Utility.Socket.End();

                    // 0 prints "not running", 1 prints "running", and any other value, negative
                    // codes included, prints "unknown". The raw value is returned in all three
                    // cases.
                    switch (result)
                    {
                        case 0:
                            // 無効
                            Console.WriteLine("not running");
                            break;
                        case 1:
                            // 有効
                            Console.WriteLine("running");
                            break;
                        default:
                            Console.WriteLine("unknown");
                            break;
                    }
                }
                else
                {
                    Console.WriteLine(String.Format("Unexpected number of arguments : {0} num = {1}", args[0], args.Length));
                }
            }
            catch (System.Exception exception)
            {
                Console.WriteLine(exception.ToString());
                Utility.Socket.End();
                // A failure returns this code instead of the -1 used by the list commands.
                result = -2136224273;
            }
            return result;
        }
        /// <summary>
        /// PSM Application終了要求
        /// </summary>
        /// <param name="args">全引数</param>
        /// <param name="tcp">ソケット</param>
        /// <returns>エラーコード</returns>
        public static int RequestEndPsmApp(ref String[] args, System.Net.Sockets.TcpClient tcp)
        {
            // Starting code, returned when the argument count is wrong.
            int result = -2147418095;
            PsmDeviceDll.Type type = PsmDeviceDll.Type.RequestEndPsmApp;
            // Needs the guid and one string.
            if (args.Length == 3)
            {
                // ストリーム
                System.Net.Sockets.NetworkStream stream = tcp.GetStream();

                // データ転送
                Utility.Socket.Begin(stream);
                Utility.Socket.WriteInt((int)type);
                Utility.Socket.WriteGuid(args[1]);
                Utility.Socket.WriteString(args[2]);
                Utility.Socket.End();
                
                // サーバー側からの結果が帰って来るまで待つ
                Utility.Socket.WaitReceiveData(stream);
                
                // 結果
                Utility.Socket.Begin(stream);
                // The result is read only after WaitReceiveData has seen data on the stream.
                result = Utility.Socket.ReadInt();
                Console.WriteLine(String.Format("result[{0}] = {1}", type, PsmDeviceDll.CommandError.GetString(result)));
                Utility.Socket.End();
            }
            else
            {
                Console.WriteLine(String.Format("Unexpected number of arguments : {0} num = {1}", args[0], args.Length));
            }
            return result;
        }
        /// <summary>
        /// PSM Application終了要求に対する返答
        /// </summary>
        /// <param name="args">全引数</param>
        /// <param name="tcp">ソケット</param>
        /// <returns>エラーコード</returns>
        public static int ResponseEndPsmApp(ref String[] args, System.Net.Sockets.TcpClient tcp)
        {
            // Starting code, returned when the argument count is wrong.
            int result = -2147418095;
            PsmDeviceDll.Type type = PsmDeviceDll.Type.ResponseEndPsmApp;
            // Needs the guid, a number and a string; RunApp calls it with 0 and a fixed completion
            // text.
            if (args.Length == 4)
            {
                // ストリーム
                System.Net.Sockets.NetworkStream stream = tcp.GetStream();

                Utility.Socket.Begin(stream);
                Utility.Socket.WriteInt((int)type);
                Utility.Socket.WriteGuid(args[1]);
                int num = 0;

                // A failed parse sets num to 0 and still sends the request.
                if (!Int32.TryParse(args[2], out num))
                {
                    Console.WriteLine(String.Format("2nd argument must be a number : {0}", args[2]));
                }
                // Request layout: type, guid, the number, then args[3].
                Utility.Socket.WriteInt(num);
                Utility.Socket.WriteString(args[3]);
                Utility.Socket.End();

                // サーバー側からの結果が帰って来るまで待つ
                Utility.Socket.WaitReceiveData(stream);

                // 結果
                Utility.Socket.Begin(stream);
                // One int reply holds the code, read after WaitReceiveData.
                result = Utility.Socket.ReadInt();
                Console.WriteLine(String.Format("result[{0}] = {1}", type, PsmDeviceDll.CommandError.GetString(result)));
                Utility.Socket.End();
            }
            else
            {
                Console.WriteLine(String.Format("Unexpected number of arguments : {0} num = {1}", args[0], args.Length));
            }
            return result;
        }
        /// <summary>
        /// psmdevicespawnサービスを停止する
        /// </summary>
        /// <param name="args">全引数</param>
        /// <param name="tcp">ソケット</param>
        /// <returns>エラーコード</returns>
        public static int KillService(ref String[] args, System.Net.Sockets.TcpClient tcp)
        {
            // Starting code, returned when the argument count is wrong.
            int result = -2147418095;
            PsmDeviceDll.Type type = PsmDeviceDll.Type.KillService;
            // Only the command name is allowed; the request carries the type alone, with no guid.
            if (args.Length == 1)
            {
                System.Net.Sockets.NetworkStream stream = tcp.GetStream();

                Utility.Socket.Begin(stream);
                Utility.Socket.WriteInt((int)type);
                Utility.Socket.End();

                Utility.Socket.Begin(stream);
                // One int reply holds the code.
                result = Utility.Socket.ReadInt();
                Console.WriteLine(String.Format("result[{0}] = {1}", type, PsmDeviceDll.CommandError.GetString(result)));
                Utility.Socket.End();
            }
            else
            {
                Console.WriteLine(String.Format("Unexpected number of arguments : {0} num = {1}", args[0], args.Length));
            }
            return result;
        }
        /// <summary>
        /// psmdevicespawnサービスを開始する
        /// </summary>
        /// <param name="args">全引数</param>
        /// <param name="tcp">ソケット</param>
        /// <returns>エラーコード</returns>
        public static int StartService(ref String[] args, System.Net.Sockets.TcpClient tcp)
        {
            // Starting code, returned when the argument count is wrong.
            int result = -2147418095;
            PsmDeviceDll.Type type = PsmDeviceDll.Type.StartService;
            if (args.Length == 1)
            {
                // Handled locally by PsmDeviceClient.FindSpawnServer; no request goes over the
                // socket.
                result = PsmDeviceClient.FindSpawnServer();
                Console.WriteLine(String.Format("result[{0}] = {1}", type, PsmDeviceDll.CommandError.GetString(result)));
            }
            else
            {
                Console.WriteLine(String.Format("Unexpected number of arguments : {0} num = {1}", args[0], args.Length));
            }
            return result;
        }
        /// <summary>
        /// ディレクトリ暗号化
        /// </summary>
        /// <param name="args">全引数</param>
        /// <param name="tcp">ソケット</param>
        /// <returns>エラーコード</returns>
        public static int EncryptDirectory(ref String[] args, System.Net.Sockets.TcpClient tcp)
        {
            // Starting code, returned when the argument count is wrong.
            int result = -2147418095;
            PsmDeviceDll.Type type = PsmDeviceDll.Type.EncryptDirectory;
            // Five values passed straight to ExCmdEdata.EncryptDirectory; local only.
            if (args.Length == 6)
            {
                // ディレクトリ作成
                MakeDir(args[1]);

                // The parent of args[1] was created just above, so the library can write to that
                // path.
                result = PsmDeviceDll.ExCmdEdata.EncryptDirectory(args[1], args[2], args[3], args[4], args[5]);

                Console.WriteLine(String.Format("result[{0}] = {1}", type, PsmDeviceDll.CommandError.GetString(result)));
            }
            else
            {
                Console.WriteLine(String.Format("Unexpected number of arguments : {0} num = {1}", args[0], args.Length));
            }
            return result;
        }
        /// <summary>
        /// パッケージを作成する
        /// </summary>
        /// <param name="args">全引数</param>
        /// <param name="tcp">ソケット</param>
        /// <returns>エラーコード</returns>
        public static int CreatePackage(ref String[] args, System.Net.Sockets.TcpClient tcp)
        {
            // Starting code, returned when the argument count is wrong.
            int result = -2147418095;
            PsmDeviceDll.Type type = PsmDeviceDll.Type.CreatePackage;
            // Needs two paths; the parent directory of args[1] is created before the package call.
            if (args.Length == 3)
            {
                // ディレクトリ作成
                MakeDir(args[1]);

                // The package call's own code is what gets printed and returned.
                result = PsmDeviceFuncBinding.CreatePackage(args[1], args[2]);

                Console.WriteLine(String.Format("result[{0}] = {1}", type, PsmDeviceDll.CommandError.GetString(result)));
            }
            else
            {
                Console.WriteLine(String.Format("Unexpected number of arguments : {0} num = {1}", args[0], args.Length));
            }
            return result;
        }
        /// <summary>
        /// パッケージを展開する
        /// </summary>
        /// <param name="args">全引数</param>
        /// <param name="tcp">ソケット</param>
        /// <returns>エラーコード</returns>
        public static int ExtractPackage(ref String[] args, System.Net.Sockets.TcpClient tcp)
        {
            // Starting code, returned when the argument count is wrong.
            int result = -2147418095;
            PsmDeviceDll.Type type = PsmDeviceDll.Type.ExtractPackage;
            // Needs two paths; the parent of args[1] is created first, as in CreatePackage.
            if (args.Length == 3)
            {
                // ディレクトリ作成
                MakeDir(args[1]);

                // The extraction's own code is what gets printed and returned.
                result = PsmDeviceFuncBinding.ExtractPackage(args[1], args[2]);

                Console.WriteLine(String.Format("result[{0}] = {1}", type, PsmDeviceDll.CommandError.GetString(result)));
            }
            else
            {
                Console.WriteLine(String.Format("Unexpected number of arguments : {0} num = {1}", args[0], args.Length));
            }
            return result;
        }
        /// <summary>
        /// 指定したファイルを抜き出す
        /// </summary>
        /// <param name="args">全引数</param>
        /// <param name="tcp">ソケット</param>
        /// <returns>エラーコード</returns>
        public static int PickFile(ref String[] args, System.Net.Sockets.TcpClient tcp)
        {
            // Starting code, returned when the argument count is wrong.
            int result = -2147418095;
            PsmDeviceDll.Type type = PsmDeviceDll.Type.PickFile;
            // Needs three values, the first a path whose parent directory is created first.
            if (args.Length == 4)
            {
                // ディレクトリ作成
                MakeDir(args[1]);

                // The pick call's code is what gets printed and returned.
                result = PsmDeviceFuncBinding.PickFileFromPackage(args[1], args[2], args[3]);

                Console.WriteLine(String.Format("result[{0}] = {1}", type, PsmDeviceDll.CommandError.GetString(result)));
            }
            else
            {
                Console.WriteLine(String.Format("Unexpected number of arguments : {0} num = {1}", args[0], args.Length));
            }
            return result;
        }
        /// <summary>
        /// ファイルを解析する
        /// </summary>
        /// <param name="args">全引数</param>
        /// <param name="tcp">ソケット</param>
        /// <returns>エラーコード</returns>
        public static int CompileMetadata(ref String[] args, System.Net.Sockets.TcpClient tcp)
        {
            // Starting code, returned when the argument count is wrong.
            int result = -2147418095;
            PsmDeviceDll.Type type = PsmDeviceDll.Type.CompileMetadata;
            // The third value is optional.
            if (args.Length == 3 ||args.Length == 4)
            {
                // ディレクトリ作成
                MakeDir(args[1]);

                // When it is missing, the literal text "NULL" is passed, not a null reference. For
                // example, 3 args send args[1], args[2] and "NULL".
                String param3rd = (args.Length == 4) ? args[3] : "NULL";
                
                result = ExCmdPubUtil.CompileMetadata(args[1], args[2], param3rd);

                Console.WriteLine(String.Format("result[{0}] = {1}", type, PsmDeviceDll.CommandError.GetString(result)));
            }
            else
            {
                Console.WriteLine(String.Format("Unexpected number of arguments : {0} num = {1}", args[0], args.Length));
            }
            return result;
        }


        /// <summary>
        /// ClientCommandクラスのコマンドハンドラに渡す型
        /// </summary>
        /// <param name="args">全引数</param>
        /// <param name="tcp">ソケット</param>
        /// <returns>エラーコード</returns>
        public delegate int Command(ref String[] args, System.Net.Sockets.TcpClient tcp);

        /// <summary>
        /// PsmDevice.exe, PublishingUtility.exeの多重起動チェック
        /// </summary>
        /// <param name="args">全引数</param>
        /// <returns>エラーコード</returns>
        public static int CheckProcess(ref String[] args, System.Net.Sockets.TcpClient tcp)
        {
            // Stays 0 unless the user declines in the dialog below, and is also 0 when the mutex
            // is already held elsewhere.
            int result = 0;

            // 二重起動防止
            _mutex = new System.Threading.Mutex(false, "PsmDeviceCheckProcess");

            // A zero wait only tests the mutex. If another process holds it, every check is
            // skipped and 0 is returned. The mutex is kept in the static field, so its reference
            // lives as long as the class.
            if (_mutex.WaitOne(0, false))
            {
                // プロセス名(左が作成用、右がゲーム用)
                String[] psmapp = { "PsmDeviceForUnity", "PsmDevice" }; 
                // Index 0 of each array names the processes shut down when the dialog answer is
                // not Yes, and index 1 those shut down on Yes.
                String[] utility = { "PublishingUtilityForUnity", "PublishingUtility" };
                String[] unity = { "Unity", "PsmStudio" };

                // プロセス取得用配列の添え字
                const int Make = 0;
                // Make and Game are the two indexes into the name arrays.
                const int Game = 1;

                // プロセス取得
                System.Diagnostics.Process[] psmappProcs = System.Diagnostics.Process.GetProcessesByName(psmapp[Make]);
                // The dialog appears only when processes of both names are running at the same
                // time.
                System.Diagnostics.Process[] psmgameProcs = System.Diagnostics.Process.GetProcessesByName(psmapp[Game]);

                // プロセスの実行状態チェック
                if (psmappProcs.Length > 0 && psmgameProcs.Length > 0)
                {
                    // 状態表示
                    SelectForm dlg = new SelectForm();
                    // The answer decides which group is stopped: Yes selects index Game (1), any
                    // other answer selects Make (0).
                    DialogResult dlgrs = dlg.ShowDialog();

                    // SelectFormの選択結果で終了させる側を決める
                    int index = (dlgrs == DialogResult.Yes) ? Game : Make;

                    // app
                    for (int i = 0; i < 60; ++i)
                    {
                        // Make作成
                        System.Diagnostics.Process[] proc = System.Diagnostics.Process.GetProcessesByName(psmapp[index]);
                        // Stops retrying when no process has the chosen name, or when the only one
                        // is this process. At most 60 rounds one second apart are made.
                        if (proc.Length == 0 || (proc.Length == 1 && proc[0].Id == System.Diagnostics.Process.GetCurrentProcess().Id))
                        {
                           break;
                        }
                        // Kills every listed process except this one, then waits a second before
                        // looking again.
                        KillProcess(proc);
                        System.Threading.Thread.Sleep(1000);
                    }

                    // winform
                    for (int i = 0; i < 60; ++i)
                    {
                        // Make作成
                        System.Diagnostics.Process[] utilityProcs = System.Diagnostics.Process.GetProcessesByName(utility[index]);
                        // Both companion process groups for the chosen index are closed together.
                        System.Diagnostics.Process[] unityProcs = System.Diagnostics.Process.GetProcessesByName(unity[index]);

                        // プロセスをチェックする
                        if (utilityProcs.Length == 0 && unityProcs.Length == 0)
                        {
                            // Retries for up to 60 rounds until neither group is still running.
                            break;
                        }
                        
                        // プロセスを終了させる
                        CloseProcess(utilityProcs);
                        // Only asks each main window to close and does not wait; the next round's
                        // lookup shows whether the process has gone.
                        CloseProcess(unityProcs);

                        System.Threading.Thread.Sleep(1000);
                    }

                    // app2
                    for (int i = 0; i < 60; ++i)
                    {
                        // Make作成
                        System.Diagnostics.Process[] proc = System.Diagnostics.Process.GetProcessesByName(psmapp[index]);
                        // Same stop rule as the first pass, so this process itself never blocks
                        // the loop.
                        if (proc.Length == 0 || (proc.Length == 1 && proc[0].Id == System.Diagnostics.Process.GetCurrentProcess().Id))
                        {
                            break;
                        }
                        // The kill pass runs again after the window pass, for the same process
                        // name.
                        KillProcess(proc);
                        System.Threading.Thread.Sleep(1000);
                    }

                    // NOを選択した
                    if (dlgrs != System.Windows.Forms.DialogResult.Yes)
                    {
                        // 1 tells the caller the user did not answer Yes, after the index-0 group
                        // has been stopped.
                        result = 1;
                    }
                }
            }

            return result;
        }
        /// <summary>
        /// プロセスを終了させる
        /// </summary>
        /// <param name="proc">プロセス群</param>
        private static void CloseProcess(System.Diagnostics.Process[] proc)
        {
            // プロセスが存在する場合
            if (proc.Length > 0)
            {
                // Unityプロセス群に対して
                foreach (var p in proc)
                {
                    // Each process is tried on its own, so one failure does not stop the rest.
                    try
                    {
                        // Sends a close request to the main window; a process without a main
                        // window is not stopped this way.
                        p.CloseMainWindow();
                    }
                    catch (System.Exception e)
                    {
                        // Errors are shown in a message box, one per failing process.
                        System.Windows.Forms.MessageBox.Show(e.ToString());
                    }
                }
            }
        }
        /// <summary>
        /// プロセスを終了させる
        /// </summary>
        /// <param name="proc">プロセス群</param>
        private static void KillProcess(System.Diagnostics.Process[] proc)
        {
            // プロセスが存在する場合
            if (proc.Length > 0)
            {
                // Unityプロセス群に対して
                foreach (var p in proc)
                {
                    // Each process is tried on its own, so one failure does not stop the rest.
                    try
                    {
                        // 自分自身は含まない
                        if (p.Id != System.Diagnostics.Process.GetCurrentProcess().Id)
                        {
                            // Only processes other than the current one are killed, so the caller
                            // can pass a list that includes itself.
                            p.Kill();
                        }
                    }
                    catch (System.Exception e)
                    {
                        // Errors are shown in a message box, one per failing process.
                        System.Windows.Forms.MessageBox.Show(e.ToString());
                    }
                }
            }
        }
        /// <summary>
        /// ディレクトリを作成
        /// </summary>
        /// <param name="dir"></param>
        public static void MakeDir(String dir)
        {
            // Creates the parent directory of the given path, not the path itself. Example:
            // "out\\key.txt" creates "out". A bare file name has no parent, so the file is
            // written to the current directory and nothing is created.
            String makeDir = Path.GetDirectoryName(dir);
            // The empty check also covers the null that GetDirectoryName returns for a root path.
            if (!String.IsNullOrEmpty(makeDir) && !Directory.Exists(makeDir))
            {
                // Creates every missing level, e.g. "a\\b\\c.txt" creates "a" and then "a\\b".
                Directory.CreateDirectory(makeDir);
            }
        }
    }

}
