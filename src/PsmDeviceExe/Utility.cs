/*
 * Process launching, text helpers and a TCP-to-transport bridge for a device link, with a wrapper
 * over a native host-transport library. HTListenerSender.DoWork accepts one TCP client, opens a
 * VitaSerialPort and starts an HTReceiver thread that copies transport data to the socket, while
 * its own loop copies length-prefixed socket packets to the transport. Both loops share the same
 * NetworkStream and port and stop on a volatile flag set by RequestStop; Terminate then closes the
 * port, stream and listener. VitaSerialPort chooses the 32-bit or 64-bit native library by
 * IntPtr.Size on every call, and Open must succeed before Read or BytesToRead.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using System.IO;
using System.Diagnostics;
using System.Windows.Forms;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;

namespace PsmDeviceExe
{
	public static class Utility
	{
		/// <summary>
		/// Returns the characters before the first NUL, or the whole array if there is none; for
		/// {'a','b','\0','c'} the result is "ab".
		/// </summary>
		public static string SafeConvertCharArrayToString(char[] charArray)
		{
			int termIndex = charArray.Length;
			for (int i = 0; i < charArray.Length; i++) {
				if (charArray[i] == '\0') {
					termIndex = i;
					break;
				}
			}

			return new string(charArray, 0, termIndex);
		}

		/// <summary>
		/// One static SocketStream serves every LogBuff and LogBuffA; each write binds it to a
		/// target stream with Begin and releases it with End.
		/// </summary>
		static SocketStream socket = new SocketStream("Utility_SocketStream");
		public static SocketStream Socket
		{
			get { return Utility.socket; }
		}
		public const int DEVICE_NUM = 8;
		public const int APPLICATION_NUM = 100;
		public const int GUID_LEN = 16;
		/// <summary>
		/// Only the body of a character class; checkAppName wraps it in ^[...]+$, and the trailing
		/// '-' is read there as a literal.
		/// </summary>
		public const string REGEX_STRING = @"a-zA-Z0-9_-";

		public enum CommandType
		{
			Adb = 0,
			PsmDevice,
			Python,
		}

		
		//アプリケーション名が英文の半角文字のみになっているかどうかのチェック.
		public static bool checkAppName(string appName)
		{
			// The + quantifier makes an empty name fail; "my_app-1" matches, while "my app" fails
			// on the space.
			Regex  regex = new Regex(@"^[" + Utility.REGEX_STRING + @"]+$");
			return regex.IsMatch(appName);
		}	
		

		/// <summary>
		/// Adb and Python resolve to sibling folders one level above the entry assembly's
		/// directory, and PsmDevice relaunches this executable. If starting or waiting throws, the
		/// exception is printed and the method returns whatever process it has, null if none
		/// started; pass the result to CmdEnd.
		/// </summary>
		public static Process CmdStart(CommandType type, string arg, bool wait, bool another)
		{
			Process process = null;
			try {
				Assembly asm = System.Reflection.Assembly.GetEntryAssembly();
				string myExePath = asm.Location;

				string filename = "";
				if (type == CommandType.Adb) {
					filename = Path.GetDirectoryName(myExePath) + @"\..\adb\adb.exe";
				} else if (type == CommandType.PsmDevice) {
					filename = myExePath;
				} else if (type == CommandType.Python) {
					filename = Path.GetDirectoryName(myExePath) + @"\..\python\python.exe";
				}

				ProcessStartInfo info = new ProcessStartInfo();
				info.FileName = filename;
				info.Arguments = arg;
				// Shell execute cannot be combined with stream redirection, so this branch turns
				// redirection off.
				if (another) {
					//新しいウィンドウで表示.
					info.CreateNoWindow = false;
					info.UseShellExecute = true;
					info.RedirectStandardOutput = false;
					info.RedirectStandardInput = false;
					info.WindowStyle = ProcessWindowStyle.Hidden;
				} else {
					// Here stdin and stdout are redirected so the caller can exchange data with
					// the child through the returned Process.
					info.CreateNoWindow = true;
					info.UseShellExecute = false;
					info.RedirectStandardOutput = true;
					info.RedirectStandardInput = true;
				}
				process = Process.Start(info);
				if (wait) {
					process.WaitForExit();
				}
			} catch (Exception e) {
				Console.WriteLine(e.ToString());
			}
			return process;
		}

		//プロセスの安全な終了と破棄.
		public static void CmdEnd(Process p)
		{
			// A null process is ignored. CloseMainWindow returns false when there is no main
			// window, and the process is then killed; the finally block releases the Process
			// object even if killing throws.
			if (p != null) {
				try {
					if (!p.HasExited) {
						if (!p.CloseMainWindow()) {
							p.Kill();
						}
					}
				} catch (Exception e) {
					Console.WriteLine(e.ToString() + p.StartInfo.Arguments);
				} finally {
					p.Close();
					p.Dispose();
				}
			}
		}

		public static void SendLogCat(string tag, string message)
		{
			// Runs adb as an am broadcast, passing tag and message as string extras formatted
			// straight into the argument text.
			Command cmd = new Command(CommandType.Adb,
										"",
										"",
										"shell am broadcast -a com.playstation.psmdevassistant.intent.action.MESSAGE",
										string.Format("--es TAG {0} --es MESSAGE {1}", tag, message),
										true, false);
			cmd.Execute();
		}
	}

	/// <summary>
	/// Holds the stream that PushLogData writes to through the shared Utility.Socket.
	/// </summary>
	public class LogBuff
	{
		private NetworkStream ns;

		public LogBuff(NetworkStream ns)
		{
			this.ns = ns;
		}

		public void PushLogData(string msg)
		{
			Utility.Socket.Begin(ns); {
				Utility.Socket.WriteString(msg);
			}Utility.Socket.End();
		}
	}

	/// <summary>
	/// Behaves the same as LogBuff: each message goes through the shared Utility.Socket to the
	/// stream given here.
	/// </summary>
	public class LogBuffA
	{
		private NetworkStream ns;

		public LogBuffA(NetworkStream ns)
		{
			this.ns = ns;
		}

		public void PushLogData(string msg)
		{
			Utility.Socket.Begin(ns); {
				Utility.Socket.WriteString(msg);
			}Utility.Socket.End();
		}
	}

	//Unity→HT送信用クラス
	public class HTListenerSender
	{
		/// <summary>
		/// Size of the socket-to-transport buffer; bufSize caps each chunk read from the socket.
		/// </summary>
		private const int InitialSize = 2000;
		private SocketStream stream = new SocketStream("HTListenerSender");
		private int port;
		private string comPort;
		private TcpListener listener;
		private NetworkStream ns;
		private VitaSerialPort serial;
		private HTReceiver receiver;
		private int bufSize = InitialSize;
		private byte[] Soc2SerBuf = new byte[InitialSize];
		/// <summary>
		/// Volatile so a RequestStop from another thread is seen by the DoWork loop.
		/// </summary>
		private volatile bool _shouldStop;

		public HTListenerSender(int port, string comPort)
		{
			this.port = port;
			this.comPort = comPort;
		}

		public void DoWork()
		{
			// Only the first address resolved for the host name is used for listening.
			IPAddress adrs = System.Net.Dns.Resolve(PsmDeviceServer.HostName).AddressList[0];
			listener = new TcpListener(adrs, port);
			listener.Start();
			// Blocks until a client connects; later clients are not accepted.
			TcpClient cli = listener.AcceptTcpClient();
			ns = cli.GetStream();
			serial = new VitaSerialPort(comPort);
			// Open throws outside the try below when the port cannot be opened, so in that case no
			// receiver thread starts.
			serial.Open();

			//HT受信用クラス(HT側からのレスポンスを受け取る)
			receiver = new HTReceiver(ns, serial);
			Thread receiverThread = new Thread(new ThreadStart(receiver.DoWork));
			receiverThread.Start();

			try {
				while (!_shouldStop) {
					int size = SocketToSerial(ns, serial);
					// A packet that declares length 0 also returns 0 here, so it ends the loop
					// just as a closed connection does.
					if (size == 0) break;
					Thread.Sleep(1);
				}

			} catch (System.IO.IOException) {
			} catch (System.Exception e) {
				Console.WriteLine("Exception: " + e);
			}
		}

		/// <summary>
		/// Every field is null-checked, so this may be called before DoWork has set them up. The
		/// receiver is told to stop before the port and stream it uses are closed.
		/// </summary>
		public void Terminate()
		{
			if (receiver != null) {
				receiver.RequestStop();
			}
			if (serial != null) {
				serial.Close();
			}

			if (ns != null) {
				ns.Close();
				ns.Dispose();
			}

			if (listener != null) {
				listener.Stop();
			}
		}

		public void RequestStop()
		{
			_shouldStop = true;
		}
		
		/// <summary>
		/// Each packet is an int length read through SocketStream, followed by that many raw bytes.
		/// With size 4500 and full reads, the bytes go to the port as 2000, 2000 and 500. A
		/// negative length throws an IOException, which DoWork catches without printing. If the
		/// socket ends mid-packet, 0 is returned even though some bytes were already forwarded.
		/// </summary>
		private int SocketToSerial(NetworkStream ns, VitaSerialPort serial)
		{
			stream.Begin(ns);
			int size = stream.ReadInt();
			stream.End();
			if (size < 0) {
				throw new System.IO.IOException("Invalid packet size: " + size);
			}
			int total = 0;
			while (total < size) {
				int read = ns.Read(Soc2SerBuf, 0, Math.Min(size - total, bufSize));
				if (read == 0) {
					return 0;
				}
				serial.Write(Soc2SerBuf, 0, read);
				total += read;
			}
			return total;
		}
	}
	//HT側からのレスポンスを受け取るクラス
	public class HTReceiver
	{
		private const int InitialSize = 2000;
		private NetworkStream ns;
		private VitaSerialPort serial;
		/// <summary>
		/// Fixed buffer that caps how much is moved from the transport to the socket on each pass.
		/// </summary>
		private byte[] Ser2SocBuf = new byte[InitialSize];
		private volatile bool _shouldStop;

		public HTReceiver(NetworkStream ns, VitaSerialPort serial)
		{
			this.ns = ns;
			this.serial = serial;
		}

		// スレッドTaskは、引数をとれないため、
		// 引数はフィールドに保持した状態で
		// エントリーポイントを用意する。
		public void DoWork()
		{
			// Polls every 5 ms. SerialToSocket catches its own errors and sets _shouldStop, so the
			// loop exits at the next check.
			try {
				while (!_shouldStop) {
					// 他スレッドから割り込まれない限り、ループする
					SerialToSocket(ns, serial);
					Thread.Sleep(5);
				}
			} catch (System.IO.IOException) {
			} catch (System.Exception e) {
				Console.WriteLine("Exception: " + e);
			}
		}

		private void SerialToSocket(NetworkStream ns, VitaSerialPort serial)
		{
			try {
				// シリアル通信からデータを受信
				int len = Math.Min((int) serial.BytesToRead, Ser2SocBuf.Length);
				// The read length is the count the transport reports as already waiting, capped at
				// the buffer; the rest is read on the next pass. When nothing is pending, len is 0
				// and a zero-byte write goes to the socket.
				int size = serial.Read(Ser2SocBuf, 0, len);
				ns.Write(Ser2SocBuf, 0, size);

			} catch (Exception e) {
				// Any failure in a read or write ends the receiver.
				Console.WriteLine("\nError. Guid format exception. {0}", e);
				_shouldStop = true;
			}
		}

		public void RequestStop()
		{
			_shouldStop = true;
		}
	}

	public partial class VitaSerialPort : IDisposable
	{
		/// <summary>
		/// Bindings to the 32-bit native library; ScePsmHT64 declares the same entry points for the
		/// 64-bit one.
		/// </summary>
		private static class ScePsmHT32
		{
			const string NATIVE_DLL = "host_transport32.dll";

			[DllImport(NATIVE_DLL, ExactSpelling = true, PreserveSig = true, SetLastError = true, CharSet = CharSet.Ansi, BestFitMapping = false, ThrowOnUnmappableChar = true, EntryPoint = "scePsmHTCreateFile")]
			public static extern Int32 CreateFile(Int32 src, String comname);

			[DllImport(NATIVE_DLL, ExactSpelling = true, PreserveSig = true, SetLastError = true, CharSet = CharSet.Unicode, BestFitMapping = false, ThrowOnUnmappableChar = true, EntryPoint = "scePsmHTWriteFile")]
			public static extern Int32 WriteFile(Int32 src, Int32 hFile, [In] IntPtr lpBuffer,
								 UInt32 nNumberOfBytesToWrite, out UInt32 lpNumberOfBytesWritten);

			[DllImport(NATIVE_DLL, ExactSpelling = true, PreserveSig = true, SetLastError = true, CharSet = CharSet.Unicode, BestFitMapping = false, ThrowOnUnmappableChar = true, EntryPoint = "scePsmHTReadFile")]
			public static extern Int32 ReadFile(Int32 src, Int32 hFile, [Out] IntPtr lpBuffer,
								UInt32 nNumberOfBytesToRead, out UInt32 lpNumberOfBytesRead);

			[DllImport(NATIVE_DLL, ExactSpelling = true, PreserveSig = true, SetLastError = false, CharSet = CharSet.Unicode, BestFitMapping = false, ThrowOnUnmappableChar = true, EntryPoint = "scePsmHTCloseHandle")]
			public static extern Int32 CloseHandle(Int32 src, Int32 handle);

			[DllImport(NATIVE_DLL, ExactSpelling = true, PreserveSig = true, SetLastError = false, CharSet = CharSet.Unicode, BestFitMapping = false, ThrowOnUnmappableChar = true, EntryPoint = "scePsmHTGetReceiveSize")]
			public static extern Int32 GetReceiveSize(Int32 src, Int32 hFile);
		}

		private static class ScePsmHT64
		{
			const string NATIVE_DLL = "host_transport64.dll";

			[DllImport(NATIVE_DLL, ExactSpelling = true, PreserveSig = true, SetLastError = true, CharSet = CharSet.Ansi, BestFitMapping = false, ThrowOnUnmappableChar = true, EntryPoint = "scePsmHTCreateFile")]
			public static extern Int32 CreateFile(Int32 src, String comname);

			[DllImport(NATIVE_DLL, ExactSpelling = true, PreserveSig = true, SetLastError = true, CharSet = CharSet.Unicode, BestFitMapping = false, ThrowOnUnmappableChar = true, EntryPoint = "scePsmHTWriteFile")]
			public static extern Int32 WriteFile(Int32 src, Int32 hFile, [In] IntPtr lpBuffer,
								 UInt32 nNumberOfBytesToWrite, out UInt32 lpNumberOfBytesWritten);

			[DllImport(NATIVE_DLL, ExactSpelling = true, PreserveSig = true, SetLastError = true, CharSet = CharSet.Unicode, BestFitMapping = false, ThrowOnUnmappableChar = true, EntryPoint = "scePsmHTReadFile")]
			public static extern Int32 ReadFile(Int32 src, Int32 hFile, [Out] IntPtr lpBuffer,
								UInt32 nNumberOfBytesToRead, out UInt32 lpNumberOfBytesRead);

			[DllImport(NATIVE_DLL, ExactSpelling = true, PreserveSig = true, SetLastError = false, CharSet = CharSet.Unicode, BestFitMapping = false, ThrowOnUnmappableChar = true, EntryPoint = "scePsmHTCloseHandle")]
			public static extern Int32 CloseHandle(Int32 src, Int32 handle);

			[DllImport(NATIVE_DLL, ExactSpelling = true, PreserveSig = true, SetLastError = false, CharSet = CharSet.Unicode, BestFitMapping = false, ThrowOnUnmappableChar = true, EntryPoint = "scePsmHTGetReceiveSize")]
			public static extern Int32 GetReceiveSize(Int32 src, Int32 hFile);
		}

		/// <summary>
		/// Source id passed as the first argument of every native call.
		/// </summary>
		private const int SCE_HOST_TRANSPORT_SRC_DBG = 1;
		private string portName;
		/// <summary>
		/// -1 marks a closed port; IsOpen tests only this value.
		/// </summary>
		private int handle;

		public VitaSerialPort(string portName) {
			this.portName = portName;
			this.handle = -1;
		}

		public bool IsOpen {
			get { return (this.handle != -1); }
		}

		public void Open() {
			//	Overwrite Handle
			if (IntPtr.Size == 8) {
				// The name is put into the Win32 device namespace, so "COM3" becomes \\.\COM3.
				this.handle = ScePsmHT64.CreateFile(SCE_HOST_TRANSPORT_SRC_DBG, @"\\.\" + portName);
			} else {
				this.handle = ScePsmHT32.CreateFile(SCE_HOST_TRANSPORT_SRC_DBG, @"\\.\" + portName);
			}

			if (this.handle == -1) {
				ThrowWin32Error();
			}
		}

		/// <summary>
		/// Reads the last Win32 error recorded by the P/Invoke call. One specific code becomes an
		/// IOException naming the port; every other code goes to Marshal.ThrowExceptionForHR.
		/// </summary>
		private void ThrowWin32Error() {
			int errorCode = Marshal.GetHRForLastWin32Error();
			if(errorCode == -2147024894) {
				Dispose();
				throw new System.IO.IOException("Could not open port '" + portName + "'", errorCode);
			} else {
				Marshal.ThrowExceptionForHR(errorCode);
			}
		}

		/// <summary>
		/// The native close gets the handle whatever its state; afterwards IsOpen is false.
		/// </summary>
		public void Close() {
			if (IntPtr.Size == 8) {
				ScePsmHT64.CloseHandle(SCE_HOST_TRANSPORT_SRC_DBG, this.handle);
			}
			else {
				ScePsmHT32.CloseHandle(SCE_HOST_TRANSPORT_SRC_DBG, this.handle);
			}
			this.handle = -1;
		}

		public void Dispose() {
		}
		public unsafe int Read(byte[] buf, int offset, int len) {
			// Rejects ranges that do not fit in buf. For buf of length 2000, offset 0 with len
			// 2000 passes, but offset 1 with len 2000 throws.
			if (offset < 0 || len < 0 || (len + offset) > buf.Length) {
				throw new ArgumentException();
			}
			// Pins buf so the native call can write straight to pp + offset.
			fixed (byte* pp = buf) {
				UInt32 read;
				int ret;
				if (IntPtr.Size == 8) {
					ret = ScePsmHT64.ReadFile(SCE_HOST_TRANSPORT_SRC_DBG,
											this.handle,
											new IntPtr(pp + offset),
											(UInt32)len,
											out read);
				} else {
					ret = ScePsmHT32.ReadFile(SCE_HOST_TRANSPORT_SRC_DBG,
																	this.handle,
																	new IntPtr(pp + offset),
																	(UInt32) len,
																	out read);
				}

				// A zero return counts as failure only once the port is closed; otherwise the
				// count from the native call is returned whatever ret is.
				if (ret == 0 && ! this.IsOpen) {
					return 0; // Yep, a non-open stream always returns 0 bytes read, not an OperationCanceledException.
				}
				return (int) read;
			}
		}

		public UInt32 BytesToRead {
			get {
				int receiveSize;
				if (IntPtr.Size == 8)
				{
					receiveSize = ScePsmHT64.GetReceiveSize(SCE_HOST_TRANSPORT_SRC_DBG, this.handle);
				}
				else
				{
					receiveSize = ScePsmHT32.GetReceiveSize(SCE_HOST_TRANSPORT_SRC_DBG, this.handle);
				}

				// A negative size from the native call is routed through ThrowWin32Error.
				if (receiveSize < 0) {
					ThrowWin32Error();
				}
				return (UInt32)receiveSize;
			}
		}
	}
}
