/*
 * Runs one command-line operation per process. XMain looks up the first argument in a table of
 * command delegates built by InitializeCommandList and runs the command either in-process or
 * against a background server. For remote commands it first finds a running copy of this
 * executable marked by high priority, or starts one with the run-as-server argument. It then opens
 * a TCP connection with retries, hands that connection to the command and closes it afterwards.
 * The server process and the connection live in static fields shared by these steps, so the
 * connection must be opened before the command runs and closed after it. Each run other than the
 * version query logs the command, its remaining arguments and its result code.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Net.Sockets;
using System.IO;
using System.Threading;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using PsmDeviceDll;

namespace PsmDeviceExe
{
	class PsmDeviceClient
	{
		#region Define
		/// <summary>
		/// Each constant is matched exactly against args[0] through CommandList, which uses the
		/// default case-sensitive string comparer, so "-Install" is reported as an unknown command.
		/// </summary>
		public const string ArgStartService = "-start_service";
		public const string ArgKillService = "-kill_service";
		public const string ArgRunAsService = "-run_as_server";
		public const string ArgEncryptDirectory = "-encrypt_directory";
		public const string ArgCreatePackage = "-create_package";
		public const string ArgExtractPackage = "-extract_package";
		public const string ArgPickFile = "-pick_file";
		public const string ArgCompileMetadata = "-compile_metadata";
		public const string ArgListDevices = "-list_devices";
		public const string ArgWaitForDevice = "-wait_for_device";
		public const string ArgInstall = "-install";
		public const string ArgUninstall = "-uninstall";
		public const string ArgLaunch = "-launch";
		public const string ArgLaunchUnity = "-launch_unity";
		public const string ArgLaunchDev = "-launch_dev";
		public const string ArgKill = "-kill";
		public const string ArgListApplications = "-list_apps";
		public const string ArgGetDeviceFile = "-get_device_file";
		public const string ArgDelDeviceFile = "-del_device_file";
		public const string ArgGetPsmAppStatus = "-get_psmapp_status";
		public const string ArgRequestEndPsmApp = "-request_end_psmapp";
		public const string ArgResponseEndPsmApp = "-response_end_psmapp";
		public const string ArgGetLog = "-get_log";
		public const string ArgClearLog = "-clear_log";
		public const string ArgGetErrStr = "-get_errstr";
		public const string ArgVersion = "-version";
		public const string ArgAgentVersion = "-agent_version";
		public const string ArgDebugFwd = "-debug_fwd";
		public const string ArgRunApp = "-run_app";
		public const string ArgGetPubKey = "-get_pubkey";
		public const string ArgGetPubKeyQA = "-get_pubkey_qa";
		public const string ArgGetHostKdbg = "-get_hostkdbg";
		public const string ArgGetDeviceSeed = "-get_device_seed";
		public const string ArgGetTargetKdbg = "-get_targetkdbg";
		public const string ArgGetTargetKdbgQA = "-get_targetkdbg_qa";
		public const string ArgExistAppExeKey = "-exist_appexekey";
		public const string ArgCheckAppExeKey = "-check_appexekey";
		public const string ArgSetAppExeKey = "-set_appexekey";
		public const string ArgCheckProcess = "-check_process";
		#endregion

		#region SubType
		/// <summary>
		/// Local commands run inside this process with no connection. Remote commands run over a
		/// TCP connection to the server process.
		/// </summary>
		public enum OpType
		{
			Local,
			Remote,
		}

		public struct ClientOp
		{
			/// <summary>
			/// The delegate is invoked as cmd(ref args, connection) and its int return becomes the
			/// process result.
			/// </summary>
			public ClientCommand.Command cmd;
			public OpType type;
		}
		#endregion

		#region Variable
		/// <summary>
		/// Filled on every XMain call; keys are the argument constants above.
		/// </summary>
		public static Dictionary<System.String, ClientOp> CommandList = new Dictionary<System.String, ClientOp>();
		/// <summary>
		/// Cached server process; FindServer only ever sets it and never clears it, so KillServer
		/// reuses an earlier find.
		/// </summary>
		static Process Server = null;
		/// <summary>
		/// Set by OpenConnection and read by the remote command call and CloseConnection; it is
		/// valid only between those calls.
		/// </summary>
		static TcpClient Tcp = null;
		#endregion

		#region XMain
		public static int XMain(System.String[] args)
		{
			// Kept as the result when the command name is unknown, when an exception escapes
			// before a command returns, or when no connection can be opened. The value matches
			// OpenConnection's failure code.
			int result = unchecked((int)0x80010010);

			try 
			{
				InitializeCommandList();
				ClientOp clientOp = CommandList[args[0]];

				// Every command except CheckProcess first runs the process check; a return of 1
				// ends the process with exit code 1 before any logging or dispatch.
				if ((clientOp.cmd != ClientCommand.CheckProcess) && (PsmDevice.CallCheckProcessCommand("client") == 1)) {
					Environment.Exit(1);
				}

				// Version is registered as Remote, but this branch returns 0 without starting a
				// server, connecting or logging, so its table entry type never takes effect.
				if (clientOp.cmd == ClientCommand.Version) {
					result = 0;
				} else {
					// Write log of command and its arguments.
					PsmDeviceDll.PsmDeviceFuncBinding.WriteLogFile(Guid.Empty, "[" + args[0] + "]\n");

					if (clientOp.type == OpType.Local) {
						// Local commands receive null in place of the connection.
						result = clientOp.cmd(ref args, null);
					} else {
						// Find Spawn Server
						PsmDeviceClient.FindSpawnServer();
						// Open Connection; when it fails the command is not run and the result
						// keeps its initial code.
						if (OpenConnection() == 0) {
							// Call Command
							result = clientOp.cmd(ref args, Tcp);
							// Close Connection
							CloseConnection();
						}
					}

					// Write log of options.
					if (args.Length >= 1) {
						// Starts at 1 because args[0] was already logged as the command. Options
						// are logged after the command ran, and since args is passed by ref, this
						// shows the array as the command left it.
						for (System.Int32 iarg = 1; iarg < args.Length; ++iarg) {
							PsmDeviceDll.PsmDeviceFuncBinding.WriteLogFile(Guid.Empty, " option-" + iarg + " : " + args[iarg] + "\n");
						}

					}

					// Write log of command result.
					PsmDeviceDll.PsmDeviceFuncBinding.WriteLogFile(Guid.Empty, " result = " + CommandError.GetString(result) + "\n");
				}
			} 
			catch(KeyNotFoundException)
			{
				// Reached when args[0] is not a table key. An empty args array instead throws
				// IndexOutOfRangeException, which the general handler below prints.
				Console.WriteLine("Unknown command : " + args[0]);
			}
			catch(Exception e)
			{
				Console.WriteLine(e.ToString());
			}


			return result;
		}
		#endregion

		#region InitializeCommandList
		static int InitializeCommandList()
		{
			// The helper modules are initialized before the table is built, on each XMain call.
			ExCmdPubUtil.Initialize();
			ExCmdEdata.Initialize();
			PsmDeviceDll.PsmDeviceFuncBinding.Initialize();

			// Indexer assignment replaces any existing entry instead of throwing, so a key
			// assigned twice keeps its last value.
			CommandList[ArgStartService] =
				new ClientOp() { cmd = ClientCommand.StartService, type = OpType.Local };
			CommandList[ArgKillService] =
				new ClientOp() { cmd = ClientCommand.KillService, type = OpType.Remote };
			CommandList[ArgEncryptDirectory] =
				new ClientOp() { cmd = ClientCommand.EncryptDirectory, type = OpType.Local };

			CommandList[ArgCreatePackage] =
				new ClientOp() { cmd = ClientCommand.CreatePackage, type = OpType.Local };
			CommandList[ArgExtractPackage] =
				new ClientOp() { cmd = ClientCommand.ExtractPackage, type = OpType.Local };
			CommandList[ArgPickFile] =
				new ClientOp() { cmd = ClientCommand.PickFile, type = OpType.Local };
			CommandList[ArgCompileMetadata] =
				new ClientOp() { cmd = ClientCommand.CompileMetadata, type = OpType.Local };

			CommandList[ArgListDevices] =
				new ClientOp() { cmd = ClientCommand.ListDevices, type = OpType.Remote };
			CommandList[ArgWaitForDevice] =
				new ClientOp() { cmd = ClientCommand.WaitForDevice, type = OpType.Remote };
			CommandList[ArgInstall] =
				new ClientOp() { cmd = ClientCommand.Install, type = OpType.Remote };
			CommandList[ArgUninstall] =
				new ClientOp() { cmd = ClientCommand.Uninstall, type = OpType.Remote };
			CommandList[ArgLaunch] =
				new ClientOp() { cmd = ClientCommand.Launch, type = OpType.Remote };
			CommandList[ArgLaunchUnity] =
				new ClientOp() { cmd = ClientCommand.LaunchUnity, type = OpType.Remote };
			CommandList[ArgLaunchDev] =
				new ClientOp() { cmd = ClientCommand.LaunchDev, type = OpType.Remote };
			CommandList[ArgKill] =
				new ClientOp() { cmd = ClientCommand.Kill, type = OpType.Remote };
			CommandList[ArgListApplications] =
				new ClientOp() { cmd = ClientCommand.ListApps, type = OpType.Remote };
			CommandList[ArgGetDeviceSeed] =
				new ClientOp() { cmd = ClientCommand.GetDeviceSeed, type = OpType.Remote };
			CommandList[ArgGetDeviceFile] =
				new ClientOp() { cmd = ClientCommand.GetDeviceFile, type = OpType.Remote };
			CommandList[ArgDelDeviceFile] =
				new ClientOp() { cmd = ClientCommand.DelDeviceFile, type = OpType.Remote };
			CommandList[ArgSetAppExeKey] =
				new ClientOp() { cmd = ClientCommand.SetAppExeKey, type = OpType.Remote };
			CommandList[ArgExistAppExeKey] =
				new ClientOp() { cmd = ClientCommand.ExistAppExeKey, type = OpType.Remote };
			CommandList[ArgGetPsmAppStatus] =
				new ClientOp() { cmd = ClientCommand.GetPsmAppStatus, type = OpType.Remote };
			CommandList[ArgRequestEndPsmApp] =
				new ClientOp() { cmd = ClientCommand.RequestEndPsmApp, type = OpType.Remote };
			CommandList[ArgResponseEndPsmApp] =
				new ClientOp() { cmd = ClientCommand.ResponseEndPsmApp, type = OpType.Remote };

			CommandList[ArgGetErrStr] =
				new ClientOp() { cmd = ClientCommand.GetErrStr, type = OpType.Remote };
			CommandList[ArgGetLog] =
				new ClientOp() { cmd = ClientCommand.GetLog, type = OpType.Remote };
			CommandList[ArgClearLog] =
				new ClientOp() { cmd = ClientCommand.ClearLog, type = OpType.Remote };
			CommandList[ArgVersion] =
				new ClientOp() { cmd = ClientCommand.Version, type = OpType.Remote};
			CommandList[ArgAgentVersion] =
				new ClientOp() { cmd = ClientCommand.AgentVersion, type = OpType.Remote };
			CommandList[ArgDebugFwd] =
				new ClientOp() { cmd = ClientCommand.DebugFwd, type = OpType.Remote };
			CommandList[ArgRunApp] =
				new ClientOp() { cmd = ClientCommand.RunApp, type = OpType.Remote };

			CommandList[ArgGetPubKey] =
				new ClientOp() { cmd = ClientCommand.GetPubKey, type = OpType.Local };
			CommandList[ArgGetPubKeyQA] =
				new ClientOp() { cmd = ClientCommand.GetPubKeyQA, type = OpType.Local };
			CommandList[ArgGetHostKdbg] =
				new ClientOp() { cmd = ClientCommand.GetHostKdbg, type = OpType.Local };
			CommandList[ArgGetDeviceSeed] =
				new ClientOp() { cmd = ClientCommand.GetDeviceSeed, type = OpType.Remote };
			CommandList[ArgGetTargetKdbg] =
				new ClientOp() { cmd = ClientCommand.GetTargetKdbg, type = OpType.Local };
			CommandList[ArgGetTargetKdbgQA] =
				new ClientOp() { cmd = ClientCommand.GetTargetKdbgQA, type = OpType.Local };

			CommandList[ArgExistAppExeKey] =
				new ClientOp() { cmd = ClientCommand.ExistAppExeKey, type = OpType.Remote };
			CommandList[ArgCheckAppExeKey] =
				new ClientOp() { cmd = ClientCommand.CheckAppExeKey, type = OpType.Remote };
			CommandList[ArgSetAppExeKey] =
				new ClientOp() { cmd = ClientCommand.SetAppExeKey, type = OpType.Remote };

			CommandList[ArgCheckProcess] =
				new ClientOp() { cmd = ClientCommand.CheckProcess, type = OpType.Local };

			return 0;
		}
		#endregion

		#region find & spawn & kill server
		static int FindServer()
		{
			// find server
			string processName = Process.GetCurrentProcess().ProcessName.Replace(".vshost", "");
			// Mono names every other managed process after the runtime's executable, not the assembly.
			if (System.Type.GetType("Mono.Runtime") != null)
				processName = Path.GetFileNameWithoutExtension(Process.GetCurrentProcess().MainModule.FileName);
			// The returned list can include the current client process itself; only the priority
			// test separates the server from clients.
			Process[] processes = Process.GetProcessesByName(processName);
			foreach(Process process in processes)
			{
				// Reading PriorityClass can throw for a process that has exited or cannot be
				// accessed, so that process is skipped and the search continues.
				try
				{
					// 데몬프로세스는 우선순위를 높임으로써 식별한다.
					if (process.PriorityClass == ProcessPriorityClass.High)
					{
						// If several matching processes run at high priority, the last one
						// enumerated wins.
						Server = process;
					}
				}
				catch(Exception)
				{
				}
			}

			return 0;
		}

		static int SpawnServer()
		{
			Assembly ass = System.Reflection.Assembly.GetExecutingAssembly();
			// The first module of the executing assembly gives the path of this same executable,
			// which is relaunched in server mode.
			Module mod = ass.GetModules()[0];
			string directory = System.IO.Path.GetDirectoryName(mod.FullyQualifiedName);

			ProcessStartInfo	procInfo = new ProcessStartInfo();
			procInfo.FileName = mod.FullyQualifiedName;
			procInfo.Arguments = ArgRunAsService;
			procInfo.CreateNoWindow = true;
			procInfo.UseShellExecute = false;
			procInfo.WindowStyle = ProcessWindowStyle.Hidden;
			procInfo.WorkingDirectory = directory;

			// Process.Start returns without waiting for the server to listen, so OpenConnection's
			// retry delays cover its startup. The result is always 0, even though Process.Start
			// may throw.
			Process.Start(procInfo);


			return 0;
		}

		public static int FindSpawnServer()
		{
			FindServer();
			if (Server == null)
			{
				SpawnServer();
			}

			return 0;
		}

		/// <summary>
		/// Used to stop the server; it tries a fresh search only when no server has been cached
		/// yet, and does nothing if none is found.
		/// </summary>
		public static int KillServer()
		{
			if (Server == null)
			{
				FindServer();
			}

			if (Server != null)
			{
				Server.Kill();
			}

			return 0;
		}
		#endregion

		#region Agent Connection
		static int OpenConnection()
		{
			// Five attempts with a one-second sleep after each failure, so a missing server costs
			// about five seconds before failing.
			int attempt = 5;

			do 
			{
				try 
				{
					// Connects to the host and port that PsmDeviceServer defines; on success the
					// client is stored in the shared field and the loop exits through break.
					Tcp = new TcpClient(PsmDeviceServer.HostName, PsmDeviceServer.Port);
				} 
				catch (Exception e)
				{
					Thread.Sleep(1000);
					--attempt;
					if (attempt == 0) {
						// Only the last failure is printed, and the process error code is
						// returned.
						Console.WriteLine("Can not connect = " + e.ToString());
						// After the fifth failure the counter reaches 0 and this failure code is
						// returned, so XMain skips the command and keeps its initial result.
						return unchecked((int)0x80010010);
					}

					// retry
					continue;
				}

				// success
				break;
			} while(attempt > 0);

			return 0;
		}

		/// <summary>
		/// Exceptions are swallowed, so closing an already closed or unset connection returns 0 as
		/// well. The stream is closed before the client.
		/// </summary>
		static int CloseConnection()
		{
			try 
			{
				Tcp.GetStream().Close();
				Tcp.Close();
			} 
			catch (Exception)
			{
			}

			return 0;
		}
		#endregion
	}
}
