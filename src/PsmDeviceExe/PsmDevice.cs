/*
 * Entry point of the tool. With any arguments it hands off to PsmDeviceServer.XMain when the first
 * is "-run_as_server" and to PsmDeviceClient.XMain otherwise, and returns their result as the exit
 * code. With no arguments it prints a usage text built from a table of options and returns 0.
 * CallCheckProcessCommand starts this same executable with "-check_process" and the given option,
 * and returns that run's exit code.
 */
using System;
using System.Diagnostics;
using System.Reflection;

namespace PsmDeviceExe
{
    class PsmDevice
    {
        //-------------------------------
        // public
        //-------------------------------
        static int Main(string[] args)
        {
            // Only the first argument picks the mode; the whole array is passed on unchanged.
            if (args.Length >= 1)
            {
                if (args[0] == "-run_as_server")
                {
                    return PsmDeviceServer.XMain(args);
                }
                else
                {
                    return PsmDeviceClient.XMain(args);
                }
            }

            // The usage line shows the file name of the running executable, taken from the entry
            // assembly's location.
            Assembly myAssembly = Assembly.GetEntryAssembly();
            string file_name = System.IO.Path.GetFileName(myAssembly.Location);
    
            // Each row holds an option's syntax and its description; the final row of nulls ends
            // the loop below.
            string[,] options = {
                { "-create_package [OutputPackage] [InputDirectory]", 
                  "Create development package ( .psdp ) from the specified directory." },
                { "-list_devices", 
                  "Display the list of the devices. First line shows number of the devices.\n" +
                  "        The first column shows the GUID which represent the device.\n" +
                  "        GUID .ex) ABCDEFGH-IJKL-MNOP-QRST-UVWXYZ012345\n" +
                  "        Use this for the following commands." },
                { "-install [GUID] [PackageFile] [ApplicationName]", 
                  "Install the package ( .psdp or .psmp ) to the target device ( GUID ) ." },
                { "-uninstall [GUID] [ApplicationName]", 
                  "Uninstall the application from the target device ( GUID ) ." },
                { "-launch [GUID] [ApplicationName] False False True [LogWaiting ( True | False )] [EndLog]", 
                  "Launch specified application on the target device ( GUID ) ." },
                { "-kill [GUID]", 
                  "Terminate the running application on the target device ( GUID ) ." },
                { null, null },
            };

            string manual = "\n Usage : \n" +
                            string.Format("  {0} [Option] \n", file_name) + "\n";
            manual += " Option : \n";

            // Stops at the null row, so new options must be added above it.
            for (int i = 0; options[i, 0] != null; i++)
            {
                manual += string.Format("  {0}\n", options[i, 0]) + "\n";
                manual += string.Format("        {0}\n", options[i, 1]) + "\n";
            }
            
            System.Console.WriteLine(manual);

            return 0;
        }

        public static int CallCheckProcessCommand(string option)
        {
            ProcessStartInfo startInfo = new ProcessStartInfo();
            // Re-runs the entry assembly itself with no window and without the shell, and blocks
            // until it exits.
            startInfo.FileName = System.Reflection.Assembly.GetEntryAssembly().Location;
            startInfo.Arguments = "-check_process " + option;
            startInfo.CreateNoWindow = true; 
            startInfo.UseShellExecute = false;
            Process process = Process.Start(startInfo);
            process.WaitForExit();
            return process.ExitCode;
        }
    }
}
