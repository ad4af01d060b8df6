/*
 * Runs two loops that report their state through volatile flags. LogWorker reads console lines
 * until it sees "get_log_end" or input ends, then sets a flag read by getLogExit.
 * DevChecker.DoWork polls the device list every 500 ms and stops once the watched device is listed
 * as off or its app reports "not running". It then waits for Exit to be set, writes "get_log_end"
 * to the process given to its constructor and waits for that process to end.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;

namespace PsmDeviceExe
{
    public class LogWorker
    {
        private volatile bool logExit;

        public LogWorker()
        {
        }

        /// <summary>
        /// Blocks on console input; a null from ReadLine means input has closed, which also ends
        /// the loop.
        /// </summary>
        public void DoWork()
        {
            string line;
            while ((line = System.Console.ReadLine()) != null)
            {
                if (line == "get_log_end")
                    break;
            }

            logExit = true;
        }

        public bool getLogExit()
        {
            return logExit;
        }
    }

    public class DevChecker
    {
        //-------------------------------

        // public

        //-------------------------------

        public DevChecker(Guid guid, Process process)
        {
            devchk_guid = guid;
            devchk_process = process;
        }

        public void DoWork()
        {
            while ( !devExit )
            {
                Process process = null;
                try
                {
                    process = Utility.CmdStart(Utility.CommandType.PsmDevice, 
                                               PsmDeviceClient.ArgListDevices, 
                                               true, false);

                    // The first output line is the device count; each following line is tab
                    // separated, holding the GUID, the device type and, for Vita, a status in the
                    // third column.
                    string num = process.StandardOutput.ReadLine();
                    if ( !string.IsNullOrEmpty(num) )
                    {
                        // int.Parse throws on non-numeric output; the catch below logs it and the
                        // loop tries again after the pause.
                        int target_num= int.Parse(num);
                        for (int i = 0; i < target_num; i++)
                        {
                            string line = process.StandardOutput.ReadLine();
                            string[] strs = line.Split(new char[] {'\t'});
                            if (strs[1] == "Vita")
                            {
                                Guid guid = new Guid(strs[0]);

                                // An off Vita that is the watched device ends watching without
                                // asking for app status; other off devices are skipped.
                                if (strs[2] == "off")
                                {
                                    if (guid == devchk_guid)
                                    {
                                        devExit = true;
                                        break;
                                    }
                                    continue;
                                }

                                // A Vita entry ends watching only when it is the watched
                                // device and its app reports "not running".
                                if ( ( guid != devchk_guid ) || ( GetPsmAppStatus(guid) != 0 ) )
                                {
                                    continue;
                                }
                                devExit = true;
                                break;
                            }
                            else if (strs[1] == "Android")
                            {
                                Guid guid = new Guid(strs[0]);
                                // Android entries have no off check; the watched one ends watching
                                // only when its app reports not running.
                                if ( ( guid == devchk_guid ) && ( GetPsmAppStatus(guid) == 0 ) )
                                {
                                    devExit = true;
                                    break;
                                }
                            }
                        }
                    }
                }
                catch(Exception ex)
                {
                    System.Console.WriteLine(ex.ToString());
                }
                finally
                {
                    // The list process is ended on every pass, also when an exception is thrown.
                    Utility.CmdEnd(process);
                }
                Thread.Sleep(500);
            }

            // After the device loop ends, waits until a caller sets the Exit property before
            // sending the log end.
            while (!exit)
            {
                Thread.Sleep(1);
            }

            try
            {
                // Sends the same text LogWorker.DoWork stops on, then waits for the process to
                // exit; failures here are ignored.
                devchk_process.StandardInput.WriteLine("get_log_end");
                devchk_process.WaitForExit();
            }
            catch (Exception)
            {
                // ignore
            }
        }

        public bool getDevExit()
        {
            return devExit;
        }

        //-------------------------------

        // private

        //-------------------------------
        private volatile bool exit = false;
        private volatile bool devExit = false;
        private Guid devchk_guid;
        private Process devchk_process;
        private int GetPsmAppStatus(Guid guid)
        {
            // Any output other than "running" or "not running", including no output, leaves this
            // value; the callers above only compare the result with 0.
            int status = -2147418095;
            Process process = Utility.CmdStart(Utility.CommandType.PsmDevice, 
                                               string.Format("-get_psmapp_status {0}", guid), true, false);
            switch (process.StandardOutput.ReadLine())
            {
                case "running":
                    status = 1;
                    break;
                case "not running":
                    status = 0;
                    break;
                default:
                    status = -2147418095;
                    break;
            }

            // The status process is ended once its single output line has been read.
            Utility.CmdEnd(process);

            return status;
        }

        public bool Exit
        {
            set { exit = value; }
            get { return exit; }
        }
    }
}
