/*
 * Wraps one run of an external command. Execute raises PreExecute, starts the command through
 * Utility.CmdStart when a command string is set, then raises StartExecuting, Executed and Finished
 * in that order. Result is -1 until a run sets it: the process exit code when the command is
 * waited for, or 0 when it is not. Cancel marks the command cancelled and ends any held process
 * through Utility.CmdEnd. Execute calls Cancel itself after a waited run, and the finalizer calls
 * it too. Any failure is written to the console and rethrown as a plain Exception.
 */
using System;
using System.Diagnostics;
using Microsoft.VisualBasic.FileIO;

namespace PsmDeviceExe
{
    /// <summary>
    /// Carries the process started by a Command to the StartExecuting and Executed handlers; it is
    /// null when no command string was given.
    /// </summary>
    public class CommandEventArgs : EventArgs
    {
        private Process commandProcess;
        public Process CommandProcess
        {
            get
            {
                return commandProcess;
            }
        }

        public CommandEventArgs(Process process)
        {
            commandProcess = process;
        }
    }

    public class Command
    {
        public event EventHandler PreExecute;
        public event EventHandler StartExecuting;
        public event EventHandler Executed;
        public event EventHandler Finished;

        private Utility.CommandType type;
        private string guid;
        private string deviceID;
        private string command;
        private string option;
        private bool waitCommand;
        private bool another;

        /// <summary>
        /// Stays -1 when Execute is never called or the command string is empty.
        /// </summary>
        private int result = -1;
        private Process process;
        private CommandEventArgs commandArgs;
        /// <summary>
        /// volatile so that reads of IsFinished and IsCancelled on another thread see the latest
        /// write.
        /// </summary>
        private volatile bool finished;
        private volatile bool cancelled;

        public int Result
        {
            get
            {
                return result;
            }
        }
        public bool IsFinished
        {
            get
            {
                return finished;
            }
        }
        public bool IsCancelled
        {
            get
            {
                return cancelled;
            }
        }

        public Command(Utility.CommandType type, string guid, string deviceID, string command, string option, bool waitCommand, bool another)
        {
            this.type = type;
            this.guid = guid;
            this.deviceID = deviceID;
            this.command = command;
            this.option = option;
            this.waitCommand = waitCommand;
            this.another = another;
        }
        
        ~Command()
        {
            Cancel();
        }

        public void Execute()
        {
            try
            {
                if (PreExecute != null)
                {
                    PreExecute(this, EventArgs.Empty);
                }

                if (!string.IsNullOrEmpty(command))
                {
                    // The command and option are joined by one space, e.g. command "-kill" and
                    // option "X" give "-kill X"; an empty option adds nothing.
                    string allOption = command;
                    if (!string.IsNullOrEmpty(option))
                    {
                        allOption += " ";
                        allOption += option;
                    }

                    process = Utility.CmdStart(type, allOption, waitCommand, another);
                    // ExitCode is read only when waiting, because reading it on a process that is
                    // still running throws.
                    result = waitCommand ? process.ExitCode : 0;
                }

                if (StartExecuting != null)
                {
                    commandArgs = new CommandEventArgs(process);
                    StartExecuting(this, commandArgs);
                }

                if (Executed != null)
                {
                    commandArgs = new CommandEventArgs(process);
                    Executed(this, commandArgs);
                }

                // Set before the Finished handlers run, so those handlers already see IsFinished
                // as true.
                finished = true;

                if (Finished != null)
                {
                    Finished(this, EventArgs.Empty);
                }

                // A waited command has already exited, so its process is released here; an
                // unwaited one keeps running until Cancel is called.
                if (waitCommand)
                {
                    Cancel ();
                }
            }
            catch (Exception ex)
            {
                System.Console.WriteLine(ex.ToString());
                throw new Exception();
            }
        }

        public void Cancel()
        {
            cancelled = true;

            if (process != null)
            {
                try
                {
                    Utility.CmdEnd(process);
                    process = null;
                }
                catch (Exception ex)
                {
                    System.Console.WriteLine(ex.ToString());
                    throw new Exception();
                }
            }
        }
    }
}
