/*
 * Binds the native device library to C# delegates and defines the entry layouts that its list
 * calls fill. Initialize reads IntPtr.Size and assigns every public delegate field either the _32
 * or the _64 import of the same native entry point, so the process only calls into the dll that
 * matches its own bitness. Until Initialize has run, each delegate field is null and invoking it
 * throws NullReferenceException. Device and application lists are returned into caller-supplied
 * arrays of ScePsmDevice and ScePsmApplication, whose sequential layouts must match the native
 * structures field for field. WriteLogFile appends UTF-8 text to a log file that sits beside this
 * assembly.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;

namespace PsmDeviceDll
{
    /// <summary>
    /// One entry of the device list that scePsmDevListDevices fills.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    public struct ScePsmDevice
    {
        /// <summary>
        /// Marshaled in place as the 16 raw GUID bytes, the same value the per-device imports take
        /// back through their Guid parameter.
        /// </summary>
        public Guid guid;
        /// <summary>
        /// The enum has no declared base type, so it is an int and takes 4 bytes, matching a native
        /// enum of int size.
        /// </summary>
        public ScePsmDeviceType type;
        /// <summary>
        /// A 4-byte int copied as the native side writes it. No translation to bool happens here.
        /// </summary>
        public int online;
        /// <summary>
        /// With CharSet.Ansi each char marshals as one byte, so this field is 64 bytes and a whole
        /// entry is 16 + 4 + 4 + 64 = 88 bytes with no padding. new string(deviceID) keeps all 64
        /// chars, trailing '\0's included.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)]
        public char[] deviceID;
    }

    /// <summary>
    /// The numeric values must match the native library's numbering, because the field is copied as
    /// a raw int.
    /// </summary>
    public enum ScePsmDeviceType
    {
        /// <summary>
        /// Set explicitly to 0; the members after it count up from here.
        /// </summary>
        Vita = 0,
        /// <summary>
        /// Implicitly 1. Inserting a member before it would shift this value and misread every
        /// Android entry.
        /// </summary>
        Android,
    }

    /// <summary>
    /// One entry of the application list that scePsmDevListApplications fills.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    public struct ScePsmApplication
    {
        /// <summary>
        /// 128 Ansi chars marshal as 128 bytes. Because 128 is a multiple of 8, the long that
        /// follows needs no padding, so one entry is 128 + 8 = 136 bytes.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 128)]
        public char[] name;
        /// <summary>
        /// A 64-bit value. Declaring it as int would shrink the entry to 132 bytes and misalign
        /// every later array element.
        /// </summary>
        public long size;
    }

    /// <summary>
    /// Wrapping the device library: packages, and every device call the service makes.
    /// </summary>
    /// <remarks>
    /// As in ExCmdPubUtil, each native function is held as a delegate; Initialize assigns the
    /// dll matching the bit number of the process. Lists come back in arrays of
    /// PsmDeviceExe.Utility.DEVICE_NUM and APPLICATION_NUM entries.
    /// </remarks>
    internal static class PsmDeviceFuncBinding
    {
        /// <summary>
        /// Relative paths; as DllImport arguments they must be compile-time constants, so changing
        /// the location means editing these strings.
        /// </summary>
        const string PATH_PSM_DEVICE32_DLL = @"..\lib\psm_device32.dll";
        /// <summary>
        /// Same library for 64-bit processes; Initialize decides which of the two is ever called.
        /// </summary>
        const string PATH_PSM_DEVICE64_DLL = @"..\lib\psm_device64.dll";

        /// <summary>
        /// The file that WriteLogFile appends to, beside the executable.
        /// </summary>
        const string LOG_FILE_NAME = "PsmDevice.log";

        #region delegate

        /// <summary>
        /// Each field holds the import that Initialize chose and stays null before that call.
        /// Reassigning a field later redirects every caller at once.
        /// </summary>
        public static scePsmDevSetAdbExePath SetAdbExePath;
        /// <summary>
        /// Fills the array the caller passes. The import takes no count, so the array must have
        /// room for every entry the native side writes.
        /// </summary>
        public static scePsmDevListDevices ListDevices;
        public static scePsmDevInstall Install;
        public static scePsmDevUninstall Uninstall;
        /// <summary>
        /// Fills a caller-supplied ScePsmApplication array for one device, again with no count
        /// passed.
        /// </summary>
        public static scePsmDevListApplications ListApplications;
        public static scePsmDevLaunch Launch;
        public static scePsmDevLaunchUnity LaunchUnity;
        public static scePsmDevLaunchDev LaunchDev;
        public static scePsmDevKill Kill;
        public static scePsmDevGetPsmAppStatus GetPsmAppStatus;
        public static scePsmDevRequestEndPsmApp RequestEndPsmApp;
        public static scePsmDevResponseEndPsmApp ResponseEndPsmApp;
        /// <summary>
        /// Writes a log line into a caller-supplied StringBuilder whose usable size the caller
        /// passes separately.
        /// </summary>
        public static scePsmDevGetLog GetLog;
        public static scePsmDevClearLog ClearLog;
        /// <summary>
        /// Writes error text into a caller-supplied StringBuilder sized the same way as GetLog.
        /// </summary>
        public static scePsmDevGetErrStr GetErrStr;
        public static scePsmDevGetDeviceSeed GetDeviceSeed;
        public static scePsmDevSetAppExeKey SetAppExeKey;
        public static scePsmDevExistAppExeKey ExistAppExeKey;
        public static scePsmDevGetDeviceFile GetDeviceFile;
        public static scePsmDevDelDeviceFile DelDeviceFile;
        public static scePsmDevGetAgentVersion GetAgentVersion;
        /// <summary>
        /// The three package calls take no Guid; they act on host files only and need no device.
        /// </summary>
        public static scePsmDevCreatePackage CreatePackage;
        public static scePsmDevExtractPackage ExtractPackage;
        public static scePsmDevPickFileFromPackage PickFileFromPackage;
        #endregion

        #region dll import

        /// <summary>
        /// CharSet.Ansi turns each string into a one-byte-per-character native string. With
        /// BestFitMapping off and ThrowOnUnmappableChar on, a character with no exact ANSI mapping
        /// raises an exception instead of being sent as a look-alike. EntryPoint gives the native
        /// name because the C# name carries a _32 suffix.
        /// </summary>
        [DllImport(PATH_PSM_DEVICE32_DLL, EntryPoint = "scePsmDevSetAdbExePath", CharSet = CharSet.Ansi, BestFitMapping = false, ThrowOnUnmappableChar = true)]
        private static extern int scePsmDevSetAdbExePath_32(string path);

        /// <summary>
        /// [Out] copies the entries written by the native side back into the managed array after
        /// the call. The array is passed as a pointer to its first element.
        /// </summary>
        [DllImport(PATH_PSM_DEVICE32_DLL, EntryPoint = "scePsmDevListDevices", CharSet = CharSet.Ansi, BestFitMapping = false, ThrowOnUnmappableChar = true)]
        private static extern int scePsmDevListDevices_32([Out] ScePsmDevice[] devices);

        /// <summary>
        /// LPStruct passes a pointer to the 16-byte GUID rather than the GUID by value. Every Guid
        /// parameter below is passed the same way.
        /// </summary>
        [DllImport(PATH_PSM_DEVICE32_DLL, EntryPoint = "scePsmDevInstall", CharSet = CharSet.Ansi, BestFitMapping = false, ThrowOnUnmappableChar = true)]
        private static extern int scePsmDevInstall_32([In, MarshalAs(UnmanagedType.LPStruct)] Guid guid, string packageFile, string appName);

        [DllImport(PATH_PSM_DEVICE32_DLL, EntryPoint = "scePsmDevUninstall", CharSet = CharSet.Ansi, BestFitMapping = false, ThrowOnUnmappableChar = true)]
        private static extern int scePsmDevUninstall_32([In, MarshalAs(UnmanagedType.LPStruct)] Guid guid, string appName);

        [DllImport(PATH_PSM_DEVICE32_DLL, EntryPoint = "scePsmDevListApplications", CharSet = CharSet.Ansi, BestFitMapping = false, ThrowOnUnmappableChar = true)]
        private static extern int scePsmDevListApplications_32([In, MarshalAs(UnmanagedType.LPStruct)] Guid guid, [Out] ScePsmApplication[] apps);

        /// <summary>
        /// All seven arguments are plain ANSI strings. A null string is passed to the native side
        /// as a null pointer.
        /// </summary>
        [DllImport(PATH_PSM_DEVICE32_DLL, EntryPoint = "scePsmDevLaunch", CharSet = CharSet.Ansi, BestFitMapping = false, ThrowOnUnmappableChar = true)]
        private static extern int scePsmDevLaunch_32([In, MarshalAs(UnmanagedType.LPStruct)] Guid guid, string appName, string option1, string option2, string option3, string logWaiting, string endLog);

        /// <summary>
        /// argv is marshaled as an array of ANSI string pointers. The native side learns its length
        /// only from argc, so argc has to match argv.Length.
        /// </summary>
        [DllImport(PATH_PSM_DEVICE32_DLL, EntryPoint = "scePsmDevLaunchUnity", CharSet = CharSet.Ansi, BestFitMapping = false, ThrowOnUnmappableChar = true)]
        private static extern int scePsmDevLaunchUnity_32([In, MarshalAs(UnmanagedType.LPStruct)] Guid guid, string appName, int argc, string[] argv);

        [DllImport(PATH_PSM_DEVICE32_DLL, EntryPoint = "scePsmDevLaunchDev", CharSet = CharSet.Ansi, BestFitMapping = false, ThrowOnUnmappableChar = true)]
        private static extern int scePsmDevLaunchDev_32([In, MarshalAs(UnmanagedType.LPStruct)] Guid guid, string appName, string endLog);

        [DllImport(PATH_PSM_DEVICE32_DLL, EntryPoint = "scePsmDevKill", CharSet = CharSet.Ansi, BestFitMapping = false, ThrowOnUnmappableChar = true)]
        private static extern int scePsmDevKill_32([In, MarshalAs(UnmanagedType.LPStruct)] Guid guid);

        [DllImport(PATH_PSM_DEVICE32_DLL, EntryPoint = "scePsmDevGetPsmAppStatus", CharSet = CharSet.Ansi, BestFitMapping = false, ThrowOnUnmappableChar = true)]
        private static extern int scePsmDevGetPsmAppStatus_32([In, MarshalAs(UnmanagedType.LPStruct)] Guid guid);

        [DllImport(PATH_PSM_DEVICE32_DLL, EntryPoint = "scePsmDevRequestEndPsmApp", CharSet = CharSet.Ansi, BestFitMapping = false, ThrowOnUnmappableChar = true)]
        private static extern int scePsmDevRequestEndPsmApp_32([In, MarshalAs(UnmanagedType.LPStruct)] Guid guid, string message);

        [DllImport(PATH_PSM_DEVICE32_DLL, EntryPoint = "scePsmDevResponseEndPsmApp", CharSet = CharSet.Ansi, BestFitMapping = false, ThrowOnUnmappableChar = true)]
        private static extern int scePsmDevResponseEndPsmApp_32([In, MarshalAs(UnmanagedType.LPStruct)] Guid guid, int code, string message);

        /// <summary>
        /// The StringBuilder is passed as a writable buffer. size tells the native side how much it
        /// may write, so it must not exceed the builder's capacity.
        /// </summary>
        [DllImport(PATH_PSM_DEVICE32_DLL, EntryPoint = "scePsmDevGetLog", CharSet = CharSet.Ansi, BestFitMapping = false, ThrowOnUnmappableChar = true)]
        private static extern int scePsmDevGetLog_32([In, MarshalAs(UnmanagedType.LPStruct)] Guid guid, string filter, StringBuilder line, int size);

        [DllImport(PATH_PSM_DEVICE32_DLL, EntryPoint = "scePsmDevClearLog", CharSet = CharSet.Ansi, BestFitMapping = false, ThrowOnUnmappableChar = true)]
        private static extern int scePsmDevClearLog_32([In, MarshalAs(UnmanagedType.LPStruct)] Guid guid);

        /// <summary>
        /// Same buffer convention as GetLog: capacity set by the caller and size passed alongside.
        /// </summary>
        [DllImport(PATH_PSM_DEVICE32_DLL, EntryPoint = "scePsmDevGetErrStr", CharSet = CharSet.Ansi, BestFitMapping = false, ThrowOnUnmappableChar = true)]
        private static extern int scePsmDevGetErrStr_32([In, MarshalAs(UnmanagedType.LPStruct)] Guid guid, StringBuilder text, int size);

        [DllImport(PATH_PSM_DEVICE32_DLL, EntryPoint = "scePsmDevGetDeviceSeed", CharSet = CharSet.Ansi, BestFitMapping = false, ThrowOnUnmappableChar = true)]
        private static extern int scePsmDevGetDeviceSeed_32([In, MarshalAs(UnmanagedType.LPStruct)] Guid guid, string seedFile);

        [DllImport(PATH_PSM_DEVICE32_DLL, EntryPoint = "scePsmDevSetAppExeKey", CharSet = CharSet.Ansi, BestFitMapping = false, ThrowOnUnmappableChar = true)]
        private static extern int scePsmDevSetAppExeKey_32([In, MarshalAs(UnmanagedType.LPStruct)] Guid guid, string keyFile);

        /// <summary>
        /// Takes three strings besides the device; only the int result comes back.
        /// </summary>
        [DllImport(PATH_PSM_DEVICE32_DLL, EntryPoint = "scePsmDevExistAppExeKey", CharSet = CharSet.Ansi, BestFitMapping = false, ThrowOnUnmappableChar = true)]
        private static extern int scePsmDevExistAppExeKey_32([In, MarshalAs(UnmanagedType.LPStruct)] Guid guid, string accountId, string titleIdentifier, string env);

        [DllImport(PATH_PSM_DEVICE32_DLL, EntryPoint = "scePsmDevGetDeviceFile", CharSet = CharSet.Ansi, BestFitMapping = false, ThrowOnUnmappableChar = true)]
        private static extern int scePsmDevGetDeviceFile_32([In, MarshalAs(UnmanagedType.LPStruct)] Guid guid, string deviceFile, string hostFile);

        [DllImport(PATH_PSM_DEVICE32_DLL, EntryPoint = "scePsmDevDelDeviceFile", CharSet = CharSet.Ansi, BestFitMapping = false, ThrowOnUnmappableChar = true)]
        private static extern int scePsmDevDelDeviceFile_32([In, MarshalAs(UnmanagedType.LPStruct)] Guid guid, string deviceFile);

        /// <summary>
        /// Only the int return carries the result; nothing is written back through the parameters.
        /// </summary>
        [DllImport(PATH_PSM_DEVICE32_DLL, EntryPoint = "scePsmDevGetAgentVersion", CharSet = CharSet.Ansi, BestFitMapping = false, ThrowOnUnmappableChar = true)]
        private static extern int scePsmDevGetAgentVersion_32([In, MarshalAs(UnmanagedType.LPStruct)] Guid guid);

        /// <summary>
        /// Argument order is destination first: the package file to write, then the directory to
        /// read from.
        /// </summary>
        [DllImport(PATH_PSM_DEVICE32_DLL, EntryPoint = "scePsmDevCreatePackage", CharSet = CharSet.Ansi, BestFitMapping = false, ThrowOnUnmappableChar = true)]
        private static extern int scePsmDevCreatePackage_32(string packageFile, string directory);

        /// <summary>
        /// Destination first again, the reverse of CreatePackage: the directory to extract into,
        /// then the package to read.
        /// </summary>
        [DllImport(PATH_PSM_DEVICE32_DLL, EntryPoint = "scePsmDevExtractPackage", CharSet = CharSet.Ansi, BestFitMapping = false, ThrowOnUnmappableChar = true)]
        private static extern int scePsmDevExtractPackage_32(string directory, string packageFile);

        /// <summary>
        /// The output file comes first, then the package, then the name of the entry to take out of
        /// it.
        /// </summary>
        [DllImport(PATH_PSM_DEVICE32_DLL, EntryPoint = "scePsmDevPickFileFromPackage", CharSet = CharSet.Ansi, BestFitMapping = false, ThrowOnUnmappableChar = true)]
        private static extern int scePsmDevPickFileFromPackage_32(string outFile, string packageFile, string nameInPackage);

        /// <summary>
        /// Mirrors the 32-bit block entry point for entry point. Each pair is assigned to the same
        /// delegate type, so a signature change has to be made in both imports.
        /// </summary>
        [DllImport(PATH_PSM_DEVICE64_DLL, EntryPoint = "scePsmDevSetAdbExePath", CharSet = CharSet.Ansi, BestFitMapping = false, ThrowOnUnmappableChar = true)]
        private static extern int scePsmDevSetAdbExePath_64(string path);

        /// <summary>
        /// Uses the same [Out] array convention as the 32-bit ListDevices import.
        /// </summary>
        [DllImport(PATH_PSM_DEVICE64_DLL, EntryPoint = "scePsmDevListDevices", CharSet = CharSet.Ansi, BestFitMapping = false, ThrowOnUnmappableChar = true)]
        private static extern int scePsmDevListDevices_64([Out] ScePsmDevice[] devices);

        [DllImport(PATH_PSM_DEVICE64_DLL, EntryPoint = "scePsmDevInstall", CharSet = CharSet.Ansi, BestFitMapping = false, ThrowOnUnmappableChar = true)]
        private static extern int scePsmDevInstall_64([In, MarshalAs(UnmanagedType.LPStruct)] Guid guid, string packageFile, string appName);

        [DllImport(PATH_PSM_DEVICE64_DLL, EntryPoint = "scePsmDevUninstall", CharSet = CharSet.Ansi, BestFitMapping = false, ThrowOnUnmappableChar = true)]
        private static extern int scePsmDevUninstall_64([In, MarshalAs(UnmanagedType.LPStruct)] Guid guid, string appName);

        /// <summary>
        /// Uses the same array convention as the 32-bit ListApplications import, but for
        /// application entries.
        /// </summary>
        [DllImport(PATH_PSM_DEVICE64_DLL, EntryPoint = "scePsmDevListApplications", CharSet = CharSet.Ansi, BestFitMapping = false, ThrowOnUnmappableChar = true)]
        private static extern int scePsmDevListApplications_64([In, MarshalAs(UnmanagedType.LPStruct)] Guid guid, [Out] ScePsmApplication[] apps);

        [DllImport(PATH_PSM_DEVICE64_DLL, EntryPoint = "scePsmDevLaunch", CharSet = CharSet.Ansi, BestFitMapping = false, ThrowOnUnmappableChar = true)]
        private static extern int scePsmDevLaunch_64([In, MarshalAs(UnmanagedType.LPStruct)] Guid guid, string appName, string option1, string option2, string option3, string logWaiting, string endLog);

        /// <summary>
        /// The argc and argv pairing is the same as in the 32-bit import.
        /// </summary>
        [DllImport(PATH_PSM_DEVICE64_DLL, EntryPoint = "scePsmDevLaunchUnity", CharSet = CharSet.Ansi, BestFitMapping = false, ThrowOnUnmappableChar = true)]
        private static extern int scePsmDevLaunchUnity_64([In, MarshalAs(UnmanagedType.LPStruct)] Guid guid, string appName, int argc, string[] argv);

        [DllImport(PATH_PSM_DEVICE64_DLL, EntryPoint = "scePsmDevLaunchDev", CharSet = CharSet.Ansi, BestFitMapping = false, ThrowOnUnmappableChar = true)]
        private static extern int scePsmDevLaunchDev_64([In, MarshalAs(UnmanagedType.LPStruct)] Guid guid, string appName, string endLog);

        [DllImport(PATH_PSM_DEVICE64_DLL, EntryPoint = "scePsmDevKill", CharSet = CharSet.Ansi, BestFitMapping = false, ThrowOnUnmappableChar = true)]
        private static extern int scePsmDevKill_64([In, MarshalAs(UnmanagedType.LPStruct)] Guid guid);

        [DllImport(PATH_PSM_DEVICE64_DLL, EntryPoint = "scePsmDevGetPsmAppStatus", CharSet = CharSet.Ansi, BestFitMapping = false, ThrowOnUnmappableChar = true)]
        private static extern int scePsmDevGetPsmAppStatus_64([In, MarshalAs(UnmanagedType.LPStruct)] Guid guid);

        [DllImport(PATH_PSM_DEVICE64_DLL, EntryPoint = "scePsmDevRequestEndPsmApp", CharSet = CharSet.Ansi, BestFitMapping = false, ThrowOnUnmappableChar = true)]
        private static extern int scePsmDevRequestEndPsmApp_64([In, MarshalAs(UnmanagedType.LPStruct)] Guid guid, string message);

        [DllImport(PATH_PSM_DEVICE64_DLL, EntryPoint = "scePsmDevResponseEndPsmApp", CharSet = CharSet.Ansi, BestFitMapping = false, ThrowOnUnmappableChar = true)]
        private static extern int scePsmDevResponseEndPsmApp_64([In, MarshalAs(UnmanagedType.LPStruct)] Guid guid, int code, string message);

        /// <summary>
        /// Same StringBuilder buffer convention as the 32-bit GetLog import.
        /// </summary>
        [DllImport(PATH_PSM_DEVICE64_DLL, EntryPoint = "scePsmDevGetLog", CharSet = CharSet.Ansi, BestFitMapping = false, ThrowOnUnmappableChar = true)]
        private static extern int scePsmDevGetLog_64([In, MarshalAs(UnmanagedType.LPStruct)] Guid guid, string filter, StringBuilder line, int size);

        [DllImport(PATH_PSM_DEVICE64_DLL, EntryPoint = "scePsmDevClearLog", CharSet = CharSet.Ansi, BestFitMapping = false, ThrowOnUnmappableChar = true)]
        private static extern int scePsmDevClearLog_64([In, MarshalAs(UnmanagedType.LPStruct)] Guid guid);

        /// <summary>
        /// Same StringBuilder buffer convention as the 32-bit GetErrStr import.
        /// </summary>
        [DllImport(PATH_PSM_DEVICE64_DLL, EntryPoint = "scePsmDevGetErrStr", CharSet = CharSet.Ansi, BestFitMapping = false, ThrowOnUnmappableChar = true)]
        private static extern int scePsmDevGetErrStr_64([In, MarshalAs(UnmanagedType.LPStruct)] Guid guid, StringBuilder text, int size);

        [DllImport(PATH_PSM_DEVICE64_DLL, EntryPoint = "scePsmDevGetDeviceSeed", CharSet = CharSet.Ansi, BestFitMapping = false, ThrowOnUnmappableChar = true)]
        private static extern int scePsmDevGetDeviceSeed_64([In, MarshalAs(UnmanagedType.LPStruct)] Guid guid, string seedFile);

        [DllImport(PATH_PSM_DEVICE64_DLL, EntryPoint = "scePsmDevSetAppExeKey", CharSet = CharSet.Ansi, BestFitMapping = false, ThrowOnUnmappableChar = true)]
        private static extern int scePsmDevSetAppExeKey_64([In, MarshalAs(UnmanagedType.LPStruct)] Guid guid, string keyFile);

        [DllImport(PATH_PSM_DEVICE64_DLL, EntryPoint = "scePsmDevExistAppExeKey", CharSet = CharSet.Ansi, BestFitMapping = false, ThrowOnUnmappableChar = true)]
        private static extern int scePsmDevExistAppExeKey_64([In, MarshalAs(UnmanagedType.LPStruct)] Guid guid, string accountId, string titleIdentifier, string env);

        [DllImport(PATH_PSM_DEVICE64_DLL, EntryPoint = "scePsmDevGetDeviceFile", CharSet = CharSet.Ansi, BestFitMapping = false, ThrowOnUnmappableChar = true)]
        private static extern int scePsmDevGetDeviceFile_64([In, MarshalAs(UnmanagedType.LPStruct)] Guid guid, string deviceFile, string hostFile);

        [DllImport(PATH_PSM_DEVICE64_DLL, EntryPoint = "scePsmDevDelDeviceFile", CharSet = CharSet.Ansi, BestFitMapping = false, ThrowOnUnmappableChar = true)]
        private static extern int scePsmDevDelDeviceFile_64([In, MarshalAs(UnmanagedType.LPStruct)] Guid guid, string deviceFile);

        [DllImport(PATH_PSM_DEVICE64_DLL, EntryPoint = "scePsmDevGetAgentVersion", CharSet = CharSet.Ansi, BestFitMapping = false, ThrowOnUnmappableChar = true)]
        private static extern int scePsmDevGetAgentVersion_64([In, MarshalAs(UnmanagedType.LPStruct)] Guid guid);

        /// <summary>
        /// The package imports keep the destination-first order of their 32-bit counterparts.
        /// </summary>
        [DllImport(PATH_PSM_DEVICE64_DLL, EntryPoint = "scePsmDevCreatePackage", CharSet = CharSet.Ansi, BestFitMapping = false, ThrowOnUnmappableChar = true)]
        private static extern int scePsmDevCreatePackage_64(string packageFile, string directory);

        [DllImport(PATH_PSM_DEVICE64_DLL, EntryPoint = "scePsmDevExtractPackage", CharSet = CharSet.Ansi, BestFitMapping = false, ThrowOnUnmappableChar = true)]
        private static extern int scePsmDevExtractPackage_64(string directory, string packageFile);

        [DllImport(PATH_PSM_DEVICE64_DLL, EntryPoint = "scePsmDevPickFileFromPackage", CharSet = CharSet.Ansi, BestFitMapping = false, ThrowOnUnmappableChar = true)]
        private static extern int scePsmDevPickFileFromPackage_64(string outFile, string packageFile, string nameInPackage);

        #endregion

        /// <summary>
        /// Initialization process.
        /// </summary>
        public static void Initialize()
        {
            // IntPtr.Size is 4 in a 32-bit process and 8 in a 64-bit one. For example, on a 64-bit
            // process it is 8, so the else branch binds the _64 imports.
            if (IntPtr.Size == 4) {
                // Each field gets the import with the matching name. A field left out of one
                // branch would stay null in processes of that bitness only.
                SetAdbExePath = new scePsmDevSetAdbExePath(scePsmDevSetAdbExePath_32);
                ListDevices = new scePsmDevListDevices(scePsmDevListDevices_32);
                Install = new scePsmDevInstall(scePsmDevInstall_32);
                Uninstall = new scePsmDevUninstall(scePsmDevUninstall_32);
                ListApplications = new scePsmDevListApplications(scePsmDevListApplications_32);
                Launch = new scePsmDevLaunch(scePsmDevLaunch_32);
                LaunchUnity = new scePsmDevLaunchUnity(scePsmDevLaunchUnity_32);
                LaunchDev = new scePsmDevLaunchDev(scePsmDevLaunchDev_32);
                Kill = new scePsmDevKill(scePsmDevKill_32);
                GetPsmAppStatus = new scePsmDevGetPsmAppStatus(scePsmDevGetPsmAppStatus_32);
                RequestEndPsmApp = new scePsmDevRequestEndPsmApp(scePsmDevRequestEndPsmApp_32);
                ResponseEndPsmApp = new scePsmDevResponseEndPsmApp(scePsmDevResponseEndPsmApp_32);
                GetLog = new scePsmDevGetLog(scePsmDevGetLog_32);
                ClearLog = new scePsmDevClearLog(scePsmDevClearLog_32);
                GetErrStr = new scePsmDevGetErrStr(scePsmDevGetErrStr_32);
                GetDeviceSeed = new scePsmDevGetDeviceSeed(scePsmDevGetDeviceSeed_32);
                SetAppExeKey = new scePsmDevSetAppExeKey(scePsmDevSetAppExeKey_32);
                ExistAppExeKey = new scePsmDevExistAppExeKey(scePsmDevExistAppExeKey_32);
                GetDeviceFile = new scePsmDevGetDeviceFile(scePsmDevGetDeviceFile_32);
                DelDeviceFile = new scePsmDevDelDeviceFile(scePsmDevDelDeviceFile_32);
                GetAgentVersion = new scePsmDevGetAgentVersion(scePsmDevGetAgentVersion_32);
                CreatePackage = new scePsmDevCreatePackage(scePsmDevCreatePackage_32);
                ExtractPackage = new scePsmDevExtractPackage(scePsmDevExtractPackage_32);
                // Last assignment of the 32-bit branch; the 64-bit branch must assign the same set
                // of fields.
                PickFileFromPackage = new scePsmDevPickFileFromPackage(scePsmDevPickFileFromPackage_32);
            } else {
                // The same field list as above, bound to the psm_device64 imports.
                SetAdbExePath = new scePsmDevSetAdbExePath(scePsmDevSetAdbExePath_64);
                ListDevices = new scePsmDevListDevices(scePsmDevListDevices_64);
                Install = new scePsmDevInstall(scePsmDevInstall_64);
                Uninstall = new scePsmDevUninstall(scePsmDevUninstall_64);
                ListApplications = new scePsmDevListApplications(scePsmDevListApplications_64);
                Launch = new scePsmDevLaunch(scePsmDevLaunch_64);
                LaunchUnity = new scePsmDevLaunchUnity(scePsmDevLaunchUnity_64);
                LaunchDev = new scePsmDevLaunchDev(scePsmDevLaunchDev_64);
                Kill = new scePsmDevKill(scePsmDevKill_64);
                GetPsmAppStatus = new scePsmDevGetPsmAppStatus(scePsmDevGetPsmAppStatus_64);
                RequestEndPsmApp = new scePsmDevRequestEndPsmApp(scePsmDevRequestEndPsmApp_64);
                ResponseEndPsmApp = new scePsmDevResponseEndPsmApp(scePsmDevResponseEndPsmApp_64);
                GetLog = new scePsmDevGetLog(scePsmDevGetLog_64);
                ClearLog = new scePsmDevClearLog(scePsmDevClearLog_64);
                GetErrStr = new scePsmDevGetErrStr(scePsmDevGetErrStr_64);
                GetDeviceSeed = new scePsmDevGetDeviceSeed(scePsmDevGetDeviceSeed_64);
                SetAppExeKey = new scePsmDevSetAppExeKey(scePsmDevSetAppExeKey_64);
                ExistAppExeKey = new scePsmDevExistAppExeKey(scePsmDevExistAppExeKey_64);
                GetDeviceFile = new scePsmDevGetDeviceFile(scePsmDevGetDeviceFile_64);
                DelDeviceFile = new scePsmDevDelDeviceFile(scePsmDevDelDeviceFile_64);
                GetAgentVersion = new scePsmDevGetAgentVersion(scePsmDevGetAgentVersion_64);
                CreatePackage = new scePsmDevCreatePackage(scePsmDevCreatePackage_64);
                ExtractPackage = new scePsmDevExtractPackage(scePsmDevExtractPackage_64);
                // With this line both branches have assigned all 24 delegate fields.
                PickFileFromPackage = new scePsmDevPickFileFromPackage(scePsmDevPickFileFromPackage_64);
            }
        }

        /// <summary>
        /// Appends text to the log file. Every caller passes Guid.Empty: the text is the tool's own.
        /// </summary>
        public static void WriteLogFile(Guid guid, string text)
        {
            // Location is the path of the assembly that contains this class, so the log sits in
            // that assembly's directory, whatever the current directory is.
            string path = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), LOG_FILE_NAME);
            // Clients that run at once, such as the children of -run_app, append to the same file.
            using (FileStream fs = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete))
            {
                // Encoding.UTF8.GetBytes emits no byte order mark, so repeated appends do not
                // insert one mid-file. No newline is added, so the text must carry its own line
                // breaks.
                byte[] bytes = Encoding.UTF8.GetBytes(text);
                // One Write per call. FileMode.Append starts at the end of the file, and leaving
                // the using block flushes and closes the file before the method returns.
                fs.Write(bytes, 0, bytes.Length);
            }
        }
    }
}
