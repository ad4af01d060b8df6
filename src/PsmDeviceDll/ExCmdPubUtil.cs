/*
 * Wraps three native key libraries, each built for 32-bit and 64-bit, behind static delegate
 * fields that Initialize points at the build matching the process, and uses them to produce key
 * material: a publisher key file, an account ID taken from such a key, a host key file, and a
 * target key file assembled partly from a seed file. The key methods share one sequence: normalize
 * the env and proxy arguments, call the library's Init with this assembly's file version, allocate
 * unmanaged buffers, make the request, copy results into managed arrays, write the output
 * (creating its folder), free the buffers and call Term. Initialize has to run first, since the
 * delegates and version info stay null until then. Results are int codes: SCE_OK from
 * ConstCommand, a library code, or one of the class's own file or script error codes.
 * CompileMetadata stands apart and runs an app information compiler script through
 * PsmDeviceExe.Utility to turn a CXML file into CPSM.
 */
using System;
using System.Runtime.InteropServices;
using System.IO;
using System.Diagnostics;
using System.Reflection;
using System.Text;
using PsmDeviceExe;

namespace PsmDeviceDll
{
    /// <summary>
    /// Wrapping the dll functions for call to external commands.
    /// </summary>
    /// <remarks>
    /// The native functions of the dll are held as delegates; at initialization the dll
    /// matching the bit number of the process is assigned to each function pointer.
    /// </remarks>
    internal static class ExCmdPubUtil {
        #region Constant

        /// <summary>
        /// dllの格納フォルダ
        /// </summary>
        const string LIB_DIRECTORY = @"..\lib\";

        /// <summary>
        /// Name of the KPUB calling dll (32-bit version).
        /// </summary>
        const string PATH_KPUB_GENERATOR32_DLL = LIB_DIRECTORY + @"kpub_generator32.dll";

        /// <summary>
        /// Name of the KPUB calling dll (64-bit version).
        /// </summary>
        const string PATH_KPUB_GENERATOR64_DLL = LIB_DIRECTORY + @"kpub_generator64.dll";

        /// <summary>
        /// The name of the dll that retrieves the host key (32-bit version).
        /// </summary>
        const string PATH_HOST_KDBG_ACQUIRER32_DLL = LIB_DIRECTORY + @"host_kdbg_acquirer32.dll";

        /// <summary>
        /// The name of the dll that retrieves the host key (64-bit version).
        /// </summary>
        const string PATH_HOST_KDBG_ACQUIRER64_DLL = LIB_DIRECTORY + @"host_kdbg_acquirer64.dll";

        /// <summary>
        /// The name of dll that retrieves the target key (32-bit version).
        /// </summary>
        const string PATH_TARGET_KDBG_ACQUIRER32_DLL = LIB_DIRECTORY + @"target_kdbg_acquirer32.dll";

        /// <summary>
        /// The name of dll that retrieves the target key (64-bit version).
        /// </summary>
        const string PATH_TARGET_KDBG_ACQUIRER64_DLL = LIB_DIRECTORY + @"target_kdbg_acquirer64.dll";

        /// <summary>
        /// Error code: a file cannot be opened or read.
        /// </summary>
        const int ERROR_CANT_READ_FILE = unchecked((int)0x80010004);

        /// <summary>
        /// Error code: a file cannot be written.
        /// </summary>
        const int ERROR_CANT_WRITE_FILE = unchecked((int)0x80010005);

        /// <summary>
        /// Error code: the app information compiler script was not found.
        /// </summary>
        const int ERROR_SCRIPT_NOT_FOUND = unchecked((int)0x80010011);

        /// <summary>
        /// Size of the host key buffer.
        /// </summary>
        const int HOST_KDBG_SIZE = 1024;

        /// <summary>
        /// Size of the expiration date buffer.
        /// </summary>
        const int DATE_SIZE = 32;

        /// <summary>
        /// Size of the R1 buffer of the target key.
        /// </summary>
        const int TARGET_KDBG_R1_SIZE = 512;

        /// <summary>
        /// Size of the encrypted target key buffer.
        /// </summary>
        const int TARGET_KDBG_SIZE = 1072;

        /// <summary>
        /// Offset and size of the key data at the head of the build environment key file.
        /// </summary>
        const int SEED_KEY_OFFSET = 12;
        /// <summary>
        /// The seed key spans bytes 12 through 43 of the seed file (12 + 32 = 44); bytes 44 to 75
        /// are not read, since GetTargetKdbg takes C1 next at offset 76.
        /// </summary>
        const int SEED_KEY_SIZE = 32;

        /// <summary>
        /// Offset and size of C1 in the build environment key file.
        /// </summary>
        const int C1_OFFSET = 76;
        /// <summary>
        /// C1 ends at 76 + 1024 = 1100, exactly where C2 starts, so the two regions sit back to
        /// back; C1 is sent to the target key library while C2 is copied through to the output
        /// file.
        /// </summary>
        const int C1_SIZE = 1024;

        /// <summary>
        /// Offset and size of C2 in the build environment key file.
        /// </summary>
        const int C2_OFFSET = 1100;
        /// <summary>
        /// C2 ends at 1100 + 128 = 1228, so a seed file shorter than 1228 bytes makes
        /// Buffer.BlockCopy throw, which GetTargetKdbg reports as ERROR_CANT_READ_FILE.
        /// </summary>
        const int C2_SIZE = 128;

        /// <summary>
        /// Fixed header of the build environment key.
        /// </summary>
        const int BUILD_ENVIRONMENT_KEY_TAG = 0x544B4150;
        /// <summary>
        /// Both header values are only written, by GetTargetKdbg, and never read back in this
        /// class, so changing either changes the first bytes of every target key file produced.
        /// </summary>
        const int BUILD_ENVIRONMENT_KEY_VERSION = 1;
        #endregion

        #region dll import

        /// <summary>
        /// Version information.
        /// 
        /// This property has the version information of the current assembly.
        /// </summary>
        private static FileVersionInfo m_fvi;

        //
        // KPUB dll を呼び出す32Bit用
        //
        #region 32-bit

        #region delegate

        public static scePsmDrmGenerateKpubInit _scePsmDrmGenerateKpubInit;
        /// <summary>
        /// GetPubKey and GetAccountID drive the publisher key delegates in the order Init, then one
        /// request, then Term, and call Term only when Init returned SCE_OK.
        /// </summary>
        public static scePsmDrmGenerateKpub _scePsmDrmGenerateKpub;
        public static scePsmDrmGenerateQaKpub _scePsmDrmGenerateQaKpub;
        public static scePsmDrmGetCertInfo _scePsmDrmGetCertInfo;
        public static scePsmDrmGetAccountId _scePsmDrmGetAccountId;
        public static scePsmDrmReleaseDevPkcs12 _scePsmDrmReleaseDevPkcs12;
        public static scePsmDrmGenerateKpubTerm _scePsmDrmGenerateKpubTerm;

        /// <summary>
        /// Like the publisher key delegates, these stay null until Initialize assigns the 32-bit or
        /// 64-bit import, and invoking one earlier throws NullReferenceException.
        /// </summary>
        public static scePsmDrmGetHostKdbgInit _scePsmDrmGetHostKdbgInit;
        public static scePsmDrmGetHostKdbg _scePsmDrmGetHostKdbg;
        public static scePsmDrmGetHostKdbgTerm _scePsmDrmGetHostKdbgTerm;
        public static scePsmDrmGetTargetKdbgInit _scePsmDrmGetTargetKdbgInit;
        public static scePsmDrmGetTargetKdbg _scePsmDrmGetTargetKdbg;
        public static scePsmDrmGetTitleQaTargetKdbg _scePsmDrmGetTitleQaTargetKdbg;
        public static scePsmDrmGetTargetKdbgTerm _scePsmDrmGetTargetKdbgTerm;
        #endregion

        // 公開鍵を生成する
        [DllImport(PATH_KPUB_GENERATOR32_DLL, EntryPoint="scePsmDrmGenerateKpubInit", CharSet=CharSet.Ansi, BestFitMapping=false, ThrowOnUnmappableChar=true)]
        private static extern int scePsmDrmGenerateKpubInit_32(
                    string pu_ver,
                    string env,
                    string proxyServer,
                    int proxyPort);

        /// <summary>
        /// devPkcs12 receives a pointer from the library along with its length in devPkcs12Size;
        /// GetPubKey copies those bytes into a managed array and then passes the same pointer to
        /// scePsmDrmReleaseDevPkcs12. certCommonName and certCreateTime must point at memory the
        /// caller allocated.
        /// </summary>
        [DllImport(PATH_KPUB_GENERATOR32_DLL, EntryPoint="scePsmDrmGenerateKpub", CharSet=CharSet.Ansi, BestFitMapping=false, ThrowOnUnmappableChar=true)]
        private static extern int scePsmDrmGenerateKpub_32(
                    string signInID,
                    string password,
                    string commonName,
                    ScePsmDrmKpubUploadState uploadState,
                    out IntPtr devPkcs12,
                    out int devPkcs12Size,
                    IntPtr certCommonName,
                    IntPtr certCreateTime);

        /// <summary>
        /// Same parameters as scePsmDrmGenerateKpub_32; GetPubKey calls this variant for every key
        /// type other than ScePsmKeyType.Application.
        /// </summary>
        [DllImport(PATH_KPUB_GENERATOR32_DLL, EntryPoint="scePsmDrmGenerateQaKpub", CharSet=CharSet.Ansi, BestFitMapping=false, ThrowOnUnmappableChar=true)]
        private static extern int scePsmDrmGenerateQaKpub_32(
                    string signInID,
                    string password,
                    string commonName,
                    ScePsmDrmKpubUploadState uploadState,
                    out IntPtr devPkcs12,
                    out int devPkcs12Size,
                    IntPtr certCommonName,
                    IntPtr certCreateTime);

        /// <summary>
        /// Like every import here it uses CharSet.Ansi with BestFitMapping off and
        /// ThrowOnUnmappableChar on, so a string argument holding a character with no exact match
        /// in the ANSI code page throws ArgumentException instead of being sent with a substitute
        /// character.
        /// </summary>
        [DllImport(PATH_KPUB_GENERATOR32_DLL, EntryPoint="scePsmDrmGetCertInfo", CharSet=CharSet.Ansi, BestFitMapping=false, ThrowOnUnmappableChar=true)]
        private static extern int scePsmDrmGetCertInfo_32(
                    IntPtr devPkcs12,
                    int devPkcs12Size,
                    IntPtr certCommonName,
                    IntPtr certCreateTime);

        /// <summary>
        /// accountId must point at 8 writable bytes; GetAccountID passes a block of
        /// Marshal.SizeOf(Int64) bytes and reads one Int64 back from it.
        /// </summary>
        [DllImport(PATH_KPUB_GENERATOR32_DLL, EntryPoint = "scePsmDrmGetAccountId", CharSet = CharSet.Ansi, BestFitMapping = false, ThrowOnUnmappableChar = true)]
        private static extern int scePsmDrmGetAccountId_32(
                    IntPtr devPkcs12,
                    int devPkcs12Size,
                    IntPtr accountId);

        /// <summary>
        /// Takes the pointer returned through devPkcs12 by either generate call; GetPubKey calls it
        /// only after a successful generate, once the bytes have been copied out.
        /// </summary>
        [DllImport(PATH_KPUB_GENERATOR32_DLL, EntryPoint="scePsmDrmReleaseDevPkcs12", CharSet=CharSet.Ansi, BestFitMapping=false, ThrowOnUnmappableChar=true)]
        private static extern int scePsmDrmReleaseDevPkcs12_32(
                    IntPtr devPkcs12);

        /// <summary>
        /// Pairs with scePsmDrmGenerateKpubInit_32; the methods below call it only on the path
        /// where Init returned SCE_OK.
        /// </summary>
        [DllImport(PATH_KPUB_GENERATOR32_DLL, EntryPoint="scePsmDrmGenerateKpubTerm", CharSet=CharSet.Ansi, BestFitMapping=false, ThrowOnUnmappableChar=true)]
        private static extern int scePsmDrmGenerateKpubTerm_32(
                   );

        //
        // KPUB dll を呼び出す64Bit用
        //
        #region 64-bit

        //
        // KPUB dllを呼び出す
        //
        [DllImport(PATH_KPUB_GENERATOR64_DLL, EntryPoint="scePsmDrmGenerateKpubInit", CharSet=CharSet.Ansi, BestFitMapping=false, ThrowOnUnmappableChar=true)]
        private static extern int scePsmDrmGenerateKpubInit_64(
                    string pu_ver,
                    string env,
                    string proxyServer,
                    int proxyPort);
                    
        /// <summary>
        /// The 64-bit imports mirror the 32-bit ones parameter for parameter, so one delegate type
        /// can wrap either; only the dll path differs.
        /// </summary>
        [DllImport(PATH_KPUB_GENERATOR64_DLL, EntryPoint="scePsmDrmGenerateKpub", CharSet=CharSet.Ansi, BestFitMapping=false, ThrowOnUnmappableChar=true)]
        private static extern int scePsmDrmGenerateKpub_64(
                    string signInID,
                    string password,
                    string commonName,
                    ScePsmDrmKpubUploadState uploadState,
                    out IntPtr devPkcs12,
                    out int devPkcs12Size,
                    IntPtr certCommonName,
                    IntPtr certCreateTime);

        [DllImport(PATH_KPUB_GENERATOR64_DLL, EntryPoint="scePsmDrmGenerateQaKpub", CharSet=CharSet.Ansi, BestFitMapping=false, ThrowOnUnmappableChar=true)]
        private static extern int scePsmDrmGenerateQaKpub_64(
                    string signInID,
                    string password,
                    string commonName,
                    ScePsmDrmKpubUploadState uploadState,
                    out IntPtr devPkcs12,
                    out int devPkcs12Size,
                    IntPtr certCommonName,
                    IntPtr certCreateTime);

        [DllImport(PATH_KPUB_GENERATOR64_DLL, EntryPoint="scePsmDrmGetCertInfo", CharSet=CharSet.Ansi, BestFitMapping=false, ThrowOnUnmappableChar=true)]
        private static extern int scePsmDrmGetCertInfo_64(
                    IntPtr devPkcs12,
                    int devPkcs12Size,
                    IntPtr certCommonName,
                    IntPtr certCreateTime);

        [DllImport(PATH_KPUB_GENERATOR64_DLL, EntryPoint = "scePsmDrmGetAccountId", CharSet = CharSet.Ansi, BestFitMapping = false, ThrowOnUnmappableChar = true)]
        private static extern int scePsmDrmGetAccountId_64(
                    IntPtr devPkcs12,
                    int devPkcs12Size,
                    IntPtr accountId);

        [DllImport(PATH_KPUB_GENERATOR64_DLL, EntryPoint="scePsmDrmReleaseDevPkcs12", CharSet=CharSet.Ansi, BestFitMapping=false, ThrowOnUnmappableChar=true)]
        private static extern int scePsmDrmReleaseDevPkcs12_64(
                    IntPtr devPkcs12);

        [DllImport(PATH_KPUB_GENERATOR64_DLL, EntryPoint="scePsmDrmGenerateKpubTerm", CharSet=CharSet.Ansi, BestFitMapping=false, ThrowOnUnmappableChar=true)]
        private static extern int scePsmDrmGenerateKpubTerm_64(
                   );

        //
        // host key dllを呼び出す
        //
        [DllImport(PATH_HOST_KDBG_ACQUIRER32_DLL, EntryPoint="scePsmDrmGetHostKdbgInit", CharSet=CharSet.Ansi, BestFitMapping=false, ThrowOnUnmappableChar=true)]
        private static extern int scePsmDrmGetHostKdbgInit_32(
                    string pu_ver,
                    string env,
                    string proxyServer,
                    int proxyPort);

        /// <summary>
        /// devPkcs12 is a managed byte array marked In, so only the inward direction is marshalled;
        /// hostKdbg and expiration must point at HOST_KDBG_SIZE and DATE_SIZE bytes, which is what
        /// GetHostKdbg allocates.
        /// </summary>
        [DllImport(PATH_HOST_KDBG_ACQUIRER32_DLL, EntryPoint="scePsmDrmGetHostKdbg", CharSet=CharSet.Ansi, BestFitMapping=false, ThrowOnUnmappableChar=true)]
        private static extern int scePsmDrmGetHostKdbg_32(
                    string signInID,
                    string password,
                    string titleIdentifier,
                    [In] Byte[] devPkcs12,
                    int devPkcs12Size,
                    IntPtr hostKdbg,
                    IntPtr expiration);

        [DllImport(PATH_HOST_KDBG_ACQUIRER32_DLL, EntryPoint="scePsmDrmGetHostKdbgTerm", CharSet=CharSet.Ansi, BestFitMapping=false, ThrowOnUnmappableChar=true)]
        private static extern int scePsmDrmGetHostKdbgTerm_32(
                   );

        /// <summary>
        /// These 64-bit host key imports share their signatures with the 32-bit ones above;
        /// Initialize chooses between the two sets by IntPtr.Size.
        /// </summary>
        [DllImport(PATH_HOST_KDBG_ACQUIRER64_DLL, EntryPoint="scePsmDrmGetHostKdbgInit", CharSet=CharSet.Ansi, BestFitMapping=false, ThrowOnUnmappableChar=true)]
        private static extern int scePsmDrmGetHostKdbgInit_64(
                    string pu_ver,
                    string env,
                    string proxyServer,
                    int proxyPort);

        [DllImport(PATH_HOST_KDBG_ACQUIRER64_DLL, EntryPoint="scePsmDrmGetHostKdbg", CharSet=CharSet.Ansi, BestFitMapping=false, ThrowOnUnmappableChar=true)]
        private static extern int scePsmDrmGetHostKdbg_64(
                    string signInID,
                    string password,
                    string titleIdentifier,
                    [In] Byte[] devPkcs12,
                    int devPkcs12Size,
                    IntPtr hostKdbg,
                    IntPtr expiration);

        [DllImport(PATH_HOST_KDBG_ACQUIRER64_DLL, EntryPoint="scePsmDrmGetHostKdbgTerm", CharSet=CharSet.Ansi, BestFitMapping=false, ThrowOnUnmappableChar=true)]
        private static extern int scePsmDrmGetHostKdbgTerm_64(
                   );
        
        //
        // taget key dll(32)を呼び出す
        //
        [DllImport(PATH_TARGET_KDBG_ACQUIRER32_DLL, EntryPoint="scePsmDrmGetTargetKdbgInit", CharSet=CharSet.Ansi, BestFitMapping=false, ThrowOnUnmappableChar=true)]
        private static extern int scePsmDrmGetTargetKdbgInit_32(
                    string pu_ver,
                    string env,
                    string proxyServer,
                    int proxyPort);

        /// <summary>
        /// c1 carries the 1024-byte C1 region cut from the seed file; pR1, peTargetKdbg and
        /// pExpiration must point at TARGET_KDBG_R1_SIZE, TARGET_KDBG_SIZE and DATE_SIZE bytes,
        /// matching the buffers GetTargetKdbg allocates.
        /// </summary>
        [DllImport(PATH_TARGET_KDBG_ACQUIRER32_DLL, EntryPoint="scePsmDrmGetTargetKdbg", CharSet=CharSet.Ansi, BestFitMapping=false, ThrowOnUnmappableChar=true)]
        private static extern int scePsmDrmGetTargetKdbg_32(
                    string signInID,
                    string password,
                    [In] byte[] c1,
                    string titleIdentifier,
                    [In] Byte[] devPkcs12,
                    int devPkcs12Size,
                    IntPtr pR1,
                    IntPtr peTargetKdbg,
                    IntPtr pExpiration);

        /// <summary>
        /// Differs from scePsmDrmGetTargetKdbg_32 only by devAccountId after the key size;
        /// GetTargetKdbg obtains that value from the PSMP file through GetAccountIDFromPsmp.
        /// </summary>
        [DllImport(PATH_TARGET_KDBG_ACQUIRER32_DLL, EntryPoint="scePsmDrmGetTitleQaTargetKdbg", CharSet=CharSet.Ansi, BestFitMapping=false, ThrowOnUnmappableChar=true)]
        private static extern int scePsmDrmGetTitleQaTargetKdbg_32(
                    string signInID,
                    string password,
                    [In] byte[] c1,
                    string titleIdentifier,
                    [In] Byte[] qaPkcs12,
                    int qaPkcs12Size,
                    Int64 devAccountId,
                    IntPtr pR1,
                    IntPtr peTargetKdbg,
                    IntPtr pExpiration);

        [DllImport(PATH_TARGET_KDBG_ACQUIRER32_DLL, EntryPoint="scePsmDrmGetTargetKdbgTerm", CharSet=CharSet.Ansi, BestFitMapping=false, ThrowOnUnmappableChar=true)]
        private static extern int scePsmDrmGetTargetKdbgTerm_32(
                   );

        //
        // taget key dll(64)を呼び出す
        //
        [DllImport(PATH_TARGET_KDBG_ACQUIRER64_DLL, EntryPoint="scePsmDrmGetTargetKdbgInit", CharSet=CharSet.Ansi, BestFitMapping=false, ThrowOnUnmappableChar=true)]
        private static extern int scePsmDrmGetTargetKdbgInit_64(
                    string pu_ver,
                    string env,
                    string proxyServer,
                    int proxyPort);

        [DllImport(PATH_TARGET_KDBG_ACQUIRER64_DLL, EntryPoint="scePsmDrmGetTargetKdbg", CharSet=CharSet.Ansi, BestFitMapping=false, ThrowOnUnmappableChar=true)]
        private static extern int scePsmDrmGetTargetKdbg_64(
                    string signInID,
                    string password,
                    [In] byte[] c1,
                    string titleIdentifier,
                    [In] Byte[] devPkcs12,
                    int devPkcs12Size,
                    IntPtr pR1,
                    IntPtr peTargetKdbg,
                    IntPtr pExpiration);

        [DllImport(PATH_TARGET_KDBG_ACQUIRER64_DLL, EntryPoint="scePsmDrmGetTitleQaTargetKdbg", CharSet=CharSet.Ansi, BestFitMapping=false, ThrowOnUnmappableChar=true)]
        private static extern int scePsmDrmGetTitleQaTargetKdbg_64(
                    string signInID,
                    string password,
                    [In] byte[] c1,
                    string titleIdentifier,
                    [In] Byte[] qaPkcs12,
                    int qaPkcs12Size,
                    Int64 devAccountId,
                    IntPtr pR1,
                    IntPtr peTargetKdbg,
                    IntPtr pExpiration);

        [DllImport(PATH_TARGET_KDBG_ACQUIRER64_DLL, EntryPoint="scePsmDrmGetTargetKdbgTerm", CharSet=CharSet.Ansi, BestFitMapping=false, ThrowOnUnmappableChar=true)]
        private static extern int scePsmDrmGetTargetKdbgTerm_64(
                   );

        #endregion
        #endregion

        #endregion

        #region Method

        #region initialize

        /// <summary>
        /// Initialization process.
        /// </summary>
        public static void Initialize() {
            // The file version of the assembly holding this class becomes the pu_ver argument of
            // every Init call below, so m_fvi has to be set here before any key method runs.
            m_fvi = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location);
            // IntPtr.Size is 4 in a 32-bit process and 8 in a 64-bit one, so the else branch
            // covers 64-bit; a native dll of the other bitness could not be loaded into the
            // process.
            if (IntPtr.Size == 4) {
                // All fourteen delegates are assigned on each call, so calling Initialize again
                // just rebinds the same targets.
                _scePsmDrmGenerateKpubInit = new scePsmDrmGenerateKpubInit(scePsmDrmGenerateKpubInit_32);
                _scePsmDrmGenerateKpub = new scePsmDrmGenerateKpub(scePsmDrmGenerateKpub_32);
                _scePsmDrmGenerateQaKpub = new scePsmDrmGenerateQaKpub(scePsmDrmGenerateQaKpub_32);
                _scePsmDrmGetCertInfo = new scePsmDrmGetCertInfo(scePsmDrmGetCertInfo_32);
                _scePsmDrmGetAccountId = new scePsmDrmGetAccountId(scePsmDrmGetAccountId_32);
                _scePsmDrmReleaseDevPkcs12 = new scePsmDrmReleaseDevPkcs12(scePsmDrmReleaseDevPkcs12_32);
                _scePsmDrmGenerateKpubTerm = new scePsmDrmGenerateKpubTerm(scePsmDrmGenerateKpubTerm_32);
                _scePsmDrmGetHostKdbgInit = new scePsmDrmGetHostKdbgInit(scePsmDrmGetHostKdbgInit_32);
                _scePsmDrmGetHostKdbg = new scePsmDrmGetHostKdbg(scePsmDrmGetHostKdbg_32);
                _scePsmDrmGetHostKdbgTerm = new scePsmDrmGetHostKdbgTerm(scePsmDrmGetHostKdbgTerm_32);
                _scePsmDrmGetTargetKdbgInit = new scePsmDrmGetTargetKdbgInit(scePsmDrmGetTargetKdbgInit_32);
                _scePsmDrmGetTargetKdbg = new scePsmDrmGetTargetKdbg(scePsmDrmGetTargetKdbg_32);
                _scePsmDrmGetTitleQaTargetKdbg = new scePsmDrmGetTitleQaTargetKdbg(scePsmDrmGetTitleQaTargetKdbg_32);
                _scePsmDrmGetTargetKdbgTerm = new scePsmDrmGetTargetKdbgTerm(scePsmDrmGetTargetKdbgTerm_32);

            } else {
                // The same fourteen assignments, pointing at the _64 imports; each 32/64 pair must
                // keep one signature for the shared delegate types to accept both.
                _scePsmDrmGenerateKpubInit = new scePsmDrmGenerateKpubInit(scePsmDrmGenerateKpubInit_64);
                _scePsmDrmGenerateKpub = new scePsmDrmGenerateKpub(scePsmDrmGenerateKpub_64);
                _scePsmDrmGenerateQaKpub = new scePsmDrmGenerateQaKpub(scePsmDrmGenerateQaKpub_64);
                _scePsmDrmGetCertInfo = new scePsmDrmGetCertInfo(scePsmDrmGetCertInfo_64);
                _scePsmDrmGetAccountId = new scePsmDrmGetAccountId(scePsmDrmGetAccountId_64);
                _scePsmDrmReleaseDevPkcs12 = new scePsmDrmReleaseDevPkcs12(scePsmDrmReleaseDevPkcs12_64);
                _scePsmDrmGenerateKpubTerm = new scePsmDrmGenerateKpubTerm(scePsmDrmGenerateKpubTerm_64);
                _scePsmDrmGetHostKdbgInit = new scePsmDrmGetHostKdbgInit(scePsmDrmGetHostKdbgInit_64);
                _scePsmDrmGetHostKdbg = new scePsmDrmGetHostKdbg(scePsmDrmGetHostKdbg_64);
                _scePsmDrmGetHostKdbgTerm = new scePsmDrmGetHostKdbgTerm(scePsmDrmGetHostKdbgTerm_64);
                _scePsmDrmGetTargetKdbgInit = new scePsmDrmGetTargetKdbgInit(scePsmDrmGetTargetKdbgInit_64);
                _scePsmDrmGetTargetKdbg = new scePsmDrmGetTargetKdbg(scePsmDrmGetTargetKdbg_64);
                _scePsmDrmGetTitleQaTargetKdbg = new scePsmDrmGetTitleQaTargetKdbg(scePsmDrmGetTitleQaTargetKdbg_64);
                _scePsmDrmGetTargetKdbgTerm = new scePsmDrmGetTargetKdbgTerm(scePsmDrmGetTargetKdbgTerm_64);
            }
        }

        #endregion

        #region 公開鍵の作成

        /// <summary>
        /// Turns null, an empty string, or "NULL" in any letter case into null, so the library gets
        /// no proxy server; any other value passes unchanged. For example "null" gives null and
        /// "host1" stays "host1".
        /// </summary>
        private static string CheckProxyName(string proxyname)
        {
            proxyname = String.IsNullOrEmpty(proxyname) ? null : proxyname;
            // String.Compare with a null first argument does not return 0, so a null from the line
            // above stays null here.
            proxyname = String.Compare(proxyname, "NULL", true) == 0 ? null : proxyname;
            return proxyname;
        }

        /// <summary>
        /// Parses the port text; when parsing fails it prints a message and returns 0, the value
        /// Int32.TryParse leaves in its out argument. For example "8080" gives 8080, while "NULL",
        /// "" or null give 0 after the message.
        /// </summary>
        private static int CheckProxyPort(string proxyport)
        {
            int port = -1;
            if (!Int32.TryParse(proxyport, out port))
            {
                Console.WriteLine(String.Format("Please specify a number as a port number. : {0}", proxyport));
            }
            return port;
        }

        /// <summary>
        /// Create your own public key.
        /// </summary>
        public static int GetPubKey(
            ScePsmKeyType type, 
            string output, 
            string env, 
            string proxyname,
            string proxyport,
            string userid, 
            string password, 
            string commonname,
            string uploadstate
            ) {
            // Result stays SCE_OK only if Init, the generate call and the file write all succeed;
            // otherwise it holds the first failing library code or ERROR_CANT_WRITE_FILE.
            int result = ConstCommand.SCE_OK;

            proxyname = CheckProxyName(proxyname);
            int port = CheckProxyPort(proxyport);
            // env gets the same "NULL" check as the proxy name, but an empty string is passed on
            // as is rather than turned into null.
            string realEnv = (String.Compare(env, "NULL", true) == 0) ? null : env;

            // When Init fails, nothing is allocated, Term is not called, and the Init code is
            // returned directly.
            result = _scePsmDrmGenerateKpubInit(
                        m_fvi.FileVersion,
                        realEnv,
                        proxyname,
                        port);

            if (result == ConstCommand.SCE_OK) {
                IntPtr devPkcs12 = IntPtr.Zero;
                int devPkcs12Size;

                // The lengths of these arrays fix the sizes of the native buffers: 65 bytes for
                // the certificate common name and 29 for its creation time.
                byte[] bCertCommonName = new byte[65];
                byte[] bCertCreateTime = new byte[29];

                // 証明書のCommonNameを受け取るバッファを確保
                IntPtr certCommonName = Marshal.AllocHGlobal(bCertCommonName.Length);

                // 証明書の作成日時を受け取るバッファを確保
                IntPtr certCreateTime = Marshal.AllocHGlobal(bCertCreateTime.Length);

                // Only "NEW_REGIST", compared without regard to case, selects NEW_REGIST; every
                // other value, including null and "NULL", selects DELTA.
                ScePsmDrmKpubUploadState istate = (String.Compare(uploadstate, "NEW_REGIST", true) == 0) 
                                                            ? ScePsmDrmKpubUploadState.NEW_REGIST
                                                            : ScePsmDrmKpubUploadState.DELTA;
                // ScePsmKeyType.Application uses the standard generate call; any other key type
                // goes to the QA variant with the same arguments.
                if (type == ScePsmKeyType.Application)
                {
                    result = _scePsmDrmGenerateKpub(
                        userid,
                        password,
                        commonname,
                        istate,
                        out devPkcs12,
                        out devPkcs12Size,
                        certCommonName,
                        certCreateTime);


                }
                else
                {
                    result = _scePsmDrmGenerateQaKpub(
                        userid,
                        password,
                        commonname,
                        istate,
                        out devPkcs12,
                        out devPkcs12Size,
                        certCommonName,
                        certCreateTime);
                }

                // On success devPkcs12 points at devPkcs12Size bytes held by the library, which
                // must be copied into pub before scePsmDrmReleaseDevPkcs12 is called.
                if (result == ConstCommand.SCE_OK) {

                    byte[] pub = new byte[devPkcs12Size];
                    Marshal.Copy(devPkcs12,
                                    pub,
                                    0,
                                    devPkcs12Size);

                    // GetDirectoryName returns an empty string for a bare file name, in which case
                    // the file lands in the current directory and no folder is created; otherwise
                    // a missing folder is created first.
                    string outputDirName = System.IO.Path.GetDirectoryName(output);
                    if (!String.IsNullOrEmpty(outputDirName) && !System.IO.Directory.Exists(outputDirName))
                    {
                        System.IO.Directory.CreateDirectory(outputDirName);
                    }

                    System.IO.FileStream fs = null;
                    try
                    {
                        // FileMode.Create truncates an existing output file; any exception from
                        // opening or writing becomes ERROR_CANT_WRITE_FILE, and the library buffer
                        // is still released below.
                        fs = new System.IO.FileStream(output, System.IO.FileMode.Create, System.IO.FileAccess.Write);
                        fs.Write(pub, 0, devPkcs12Size);
                    }
                    catch (System.Exception)
                    {
                        result = ERROR_CANT_WRITE_FILE;
                    }
                    finally
                    {
                        if (fs != null) fs.Close();
                    }

                    // 公開鍵の領域を解放
                    _scePsmDrmReleaseDevPkcs12(devPkcs12);

                } else {
                    // On this path the library code stays in result; the certificate buffers are
                    // still freed and Term still runs below.
                    Console.WriteLine("Creation of publisher key went wrong.");
                }

                // 証明書CommonNameを受け取ったバッファの領域を解放
                Marshal.FreeHGlobal(certCommonName);
                Marshal.FreeHGlobal(certCreateTime);

                // Pubkeyライブラリを終了
                _scePsmDrmGenerateKpubTerm();
            }

            return result;
        }

        /// <summary>
        /// Get the account ID from the publisher key.
        /// </summary>
        public static int GetAccountID(ref string accountid, string env, string proxyname, string proxyport, string pubkey)
        {
            // accountid is set only on full success and otherwise keeps the caller's value. The ID
            // is written in decimal, so 258 becomes "258".
            int result = ConstCommand.SCE_OK;

            // アカウントIDの受け取り先
            Int64[] bAccountID = new Int64[1];
            // ReadAllBytes throws when the key file is missing or unreadable; that exception is
            // not turned into an error code and reaches the caller before any unmanaged memory is
            // allocated.
            byte[] bpubkey = File.ReadAllBytes(pubkey);

            // アカウントIDを受け取るバッファを確保
            IntPtr accountID = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(Int64)));

            // 公開鍵のバッファを確保
            IntPtr devPkcs12 = Marshal.AllocHGlobal(bpubkey.Length);
            // The key bytes are copied into unmanaged memory because this import takes a pointer
            // plus a length rather than a managed array.
            Marshal.Copy(bpubkey,
                            0,
                            devPkcs12,
                            bpubkey.Length);

            proxyname = CheckProxyName(proxyname);
            int port = CheckProxyPort(proxyport);
            string realEnv = (String.Compare(env, "NULL", true) == 0) ? null : env;

            // The publisher key library is initialized with the same version, env and proxy
            // arguments as in GetPubKey, even though only the account ID query follows.
            result = _scePsmDrmGenerateKpubInit(
                        m_fvi.FileVersion,
                        realEnv,
                        proxyname,
                        port);

            if (result == ConstCommand.SCE_OK)
            {
                result = _scePsmDrmGetAccountId(
                         devPkcs12,
                         bpubkey.Length,
                         accountID); // 公開鍵からアカウントIDを取得


                if (result == ConstCommand.SCE_OK)
                {
                    // Copies one Int64 (8 bytes) from the native buffer into bAccountID[0]; the
                    // value is used in machine byte order with no reversal, unlike in
                    // GetAccountIDFromPsmp.
                    Marshal.Copy(accountID,
                                    bAccountID,
                                    0,
                                    1);
                    accountid = String.Format("{0}", bAccountID[0]);
                }
                // Pubkeyライブラリを終了
                _scePsmDrmGenerateKpubTerm();
            }

            // 公開鍵、カウントIDの解放
            Marshal.FreeHGlobal(devPkcs12);
            // Both blocks are freed whether or not Init or the query succeeded, since they were
            // allocated before Init.
            Marshal.FreeHGlobal(accountID);

            return result;
        }

        /// <summary>
        /// Get the account ID from the PSMP file.
        /// </summary>
        private static int GetAccountIDFromPsmp(ref Int64 accountid, string psmpfile)
        {
            // Reads the first 24 bytes of the PSMP file and takes the 8 bytes at offset 16 as a
            // big-endian account ID. A file shorter than 24 bytes is not an error here: the unread
            // bytes stay zero.
            int result = ConstCommand.SCE_OK;

            FileStream fs = null;
            try 
            {
                fs = new FileStream(psmpfile, FileMode.Open, FileAccess.Read);
                byte[] readData = new Byte[24];
                fs.Read(readData, 0, readData.Length);

                // BitConverter reads in machine order, little-endian on Windows, so this first
                // value has its bytes backwards until the reversal below. Example: bytes 00 00 00
                // 00 00 00 01 02 at offsets 16 to 23 read here as 0x0201000000000000 and become
                // 0x0102, which is 258, after reversal.
                accountid = BitConverter.ToInt64(readData, 16);

                // リトルエンディアンからビッグエンディアンに変換する
                byte[] accountIdBytes = BitConverter.GetBytes(accountid);
                Array.Reverse(accountIdBytes);
                // ビットエンディアンを数値に変換する
                accountid = BitConverter.ToInt64(accountIdBytes, 0);
            }
            catch (System.Exception)
            {
                // A failure to open or read, such as a missing file, returns ERROR_CANT_READ_FILE
                // and leaves accountid as the caller passed it.
                result = ERROR_CANT_READ_FILE;
            }
            finally
            {
                if (fs != null) fs.Close();
            }
            return result;
        }

        #endregion

        #region Host Kdbgの取得

        /// <summary>
        /// Get the host key.
        /// </summary>
        public static int GetHostKdbg(
                string output, 
                string env, 
                string proxyname,
                string proxyport,
                string userid, 
                string password,
                string applicationName, 
                string pubfile) 
        {
            // The steps run in order and each needs the previous one to succeed: read the
            // publisher key file, Init the host key library, request the key, write the key file.
            // The first failure's code is returned, and Term runs only if Init succeeded.
            int result = ConstCommand.SCE_OK;

            byte[] bpubkey = null;

            FileStream fs = null;
            try
            {
                fs = new FileStream(pubfile, FileMode.Open, FileAccess.Read);
                // bpubkey is sized to the file length, so the whole publisher key file is what the
                // library receives, with that length as devPkcs12Size.
                bpubkey = new byte[fs.Length];
                fs.Read(bpubkey, 0, bpubkey.Length);
            }
            catch (System.Exception)
            {
                result = ERROR_CANT_READ_FILE;
            }
            finally
            {
                if (fs != null) fs.Close();
            }

            if (result == ConstCommand.SCE_OK)
            {
                proxyname = CheckProxyName(proxyname);
                int port = CheckProxyPort(proxyport);
                string realEnv = (String.Compare(env, "NULL", true) == 0) ? null : env;

                result = _scePsmDrmGetHostKdbgInit(
                            m_fvi.FileVersion,
                            realEnv,
                            proxyname,
                            port);

                if (result == ConstCommand.SCE_OK)
                {
                    // The native buffers match the fixed sizes the library writes into, 1024 bytes
                    // for the host key and 32 for the expiration text, and they are freed after
                    // the request whatever its result.
                    IntPtr pPhostKdbg = Marshal.AllocHGlobal(HOST_KDBG_SIZE);
                    IntPtr pExpiration = Marshal.AllocHGlobal(DATE_SIZE);
                    byte[] bPhostKdbg = new byte[HOST_KDBG_SIZE];
                    byte[] bExpiration = new byte[DATE_SIZE];

                    result = _scePsmDrmGetHostKdbg(
                            userid,
                            password,
                            applicationName,
                            bpubkey,
                            bpubkey.Length,
                            pPhostKdbg,
                            pExpiration); 

                    if (result == ConstCommand.SCE_OK)
                    {
                        // The output file is the full HOST_KDBG_SIZE buffer, 1024 bytes copied
                        // raw, not cut to any shorter length.
                        Marshal.Copy(pPhostKdbg,
                                        bPhostKdbg,
                                        0,
                                        HOST_KDBG_SIZE);

                        // 有効期限文字列を文字列に変換
                        Marshal.Copy(pExpiration,
                                        bExpiration,
                                        0,
                                        bExpiration.Length);
                        StringBuilder sb = new StringBuilder(DATE_SIZE);
                        for (int i = 0; i < bExpiration.Length; i++)
                        {
                            if (bExpiration[i] == 0)
                            {
                                break;
                            }
                            else
                            {
                                sb.Append((char)bExpiration[i]);
                            }
                        }
                        string expiration = sb.ToString();
                        
                        string outputDirName = System.IO.Path.GetDirectoryName(output);
                        if (!String.IsNullOrEmpty(outputDirName) && !System.IO.Directory.Exists(outputDirName))
                        {
                            System.IO.Directory.CreateDirectory(outputDirName);
                        }

                        fs = null;
                        try
                        {
                            // FileMode.Create replaces an existing file; a write failure turns a
                            // successful request into ERROR_CANT_WRITE_FILE.
                            fs = new FileStream(output, FileMode.Create, FileAccess.Write);
                            fs.Write(bPhostKdbg, 0, bPhostKdbg.Length);
                        }
                        catch (System.Exception)
                        {
                            result = ERROR_CANT_WRITE_FILE;
                        }
                        finally
                        {
                            if (fs != null) fs.Close();
                        }
                    }

                    // Freed only after the copies above, so the managed arrays hold the results
                    // from here on.
                    Marshal.FreeHGlobal(pPhostKdbg);
                    Marshal.FreeHGlobal(pExpiration);

                    // Pubkeyライブラリを終了
                    _scePsmDrmGetHostKdbgTerm();
                }
            }

                
            return result;
        }

        #endregion
        
        #region Target Kdbg取得

        /// <summary>
        /// Get the target key.
        /// </summary>
        public static int GetTargetKdbg(
            ScePsmKeyType type,
            string output, 
            string env,
            string proxyname,
            string proxyport,
            string userid, 
            string password, 
            string applicationName,
            string pubfile, 
            string seedfile, 
            string psmpfile) 
        {
            // Follows the host key flow but adds a seed file and, for key types other than
            // Application, a PSMP file: read the publisher key, Init, split the seed file, get the
            // account ID if needed, request the key, then write the combined target key file.
            int result = ConstCommand.SCE_OK;

            byte[] bpubkey = null;

            FileStream fs = null;
            try
            {
                fs = new FileStream(pubfile, FileMode.Open, FileAccess.Read);
                bpubkey = new byte[fs.Length];
                fs.Read(bpubkey, 0, bpubkey.Length);
            }
            catch (System.Exception)
            {
                result = ERROR_CANT_READ_FILE;
            }
            finally
            {
                if (fs != null) fs.Close();
            }

            // A failure to read pubfile returns before Init, so nothing native needs freeing or
            // terminating on that path.
            if (result == ConstCommand.SCE_OK)
            {
                proxyname = CheckProxyName(proxyname);
                int port = CheckProxyPort(proxyport);
                string realEnv = (String.Compare(env, "NULL", true) == 0) ? null : env;

                result = _scePsmDrmGetTargetKdbgInit(
                            m_fvi.FileVersion,
                            realEnv,
                            proxyname,
                            port);

                if (result == ConstCommand.SCE_OK)
                {
                    // Three native output buffers of 512, 1072 and 32 bytes are allocated before
                    // the seed file is read and freed at the end, whether the seed read, account
                    // ID lookup or request succeeded or not.
                    IntPtr pPtargetKdbg = Marshal.AllocHGlobal(TARGET_KDBG_R1_SIZE);
                    IntPtr pePKdbg = Marshal.AllocHGlobal(TARGET_KDBG_SIZE);
                    IntPtr pExpiration = Marshal.AllocHGlobal(DATE_SIZE);
                    byte[] bSeedKey = new byte[SEED_KEY_SIZE];
                    byte[] bC1 = new byte[C1_SIZE];
                    byte[] bC2 = new byte[C2_SIZE];


                    fs = null;
                    try
                    {
                        // The seed file is read whole, then three slices are cut at fixed offsets:
                        // bytes 12 to 43 for the seed key, 76 to 1099 for C1 and 1100 to 1227 for
                        // C2.
                        fs = new FileStream(seedfile, FileMode.Open, FileAccess.Read);
                        byte[] rbPKdbg = new byte[fs.Length];
                        fs.Read(rbPKdbg, 0, rbPKdbg.Length);
                        Buffer.BlockCopy(rbPKdbg, SEED_KEY_OFFSET, bSeedKey, 0, SEED_KEY_SIZE);
                        Buffer.BlockCopy(rbPKdbg, C1_OFFSET, bC1, 0, C1_SIZE);
                        Buffer.BlockCopy(rbPKdbg, C2_OFFSET, bC2, 0, C2_SIZE);
                    }
                    catch (System.Exception)
                    {
                        result = ERROR_CANT_READ_FILE;
                    }
                    finally
                    {
                        if (fs != null) fs.Close();
                    }

                    if (result == ConstCommand.SCE_OK)
                    {
                        // Application keys go straight to the request; other key types first need
                        // the account ID from psmpfile, and a failed PSMP read skips the request
                        // and returns ERROR_CANT_READ_FILE.
                        if (type == ScePsmKeyType.Application)
                        {
                            result = _scePsmDrmGetTargetKdbg(
                                        userid,
                                        password,
                                        bC1,
                                        applicationName,
                                        bpubkey,
                                        bpubkey.Length,
                                        pPtargetKdbg,
                                        pePKdbg,
                                        pExpiration);
                        }
                        else
                        {
                            Int64 AccountID = 0;
                            result = GetAccountIDFromPsmp(ref AccountID,
                                                        psmpfile);

                            if (result == ConstCommand.SCE_OK)
                            {
                                // The QA variant receives the publisher key bytes in its qaPkcs12
                                // parameter and the account ID read from the PSMP file as
                                // devAccountId.
                                result = _scePsmDrmGetTitleQaTargetKdbg(
                                            userid,
                                            password,
                                            bC1,
                                            applicationName,
                                            bpubkey,
                                            bpubkey.Length,
                                            AccountID,
                                            pPtargetKdbg,
                                            pePKdbg,
                                            pExpiration);
                            }
                        }

                        if (result == ConstCommand.SCE_OK)
                        {
                            // All three results are copied out in full at their fixed sizes; none
                            // of them is trimmed.
                            byte[] bExpiration = new byte[DATE_SIZE];
                            byte[] ePKdbg = new byte[TARGET_KDBG_SIZE];
                            byte[] bPtargetKdbg = new byte[TARGET_KDBG_R1_SIZE];

                            // 戻り値をバッファにコピー
                            Marshal.Copy(pExpiration,
                                        bExpiration,
                                        0,
                                        bExpiration.Length);
                            Marshal.Copy(pePKdbg,
                                        ePKdbg,
                                        0,
                                        ePKdbg.Length);
                            Marshal.Copy(pPtargetKdbg,
                                        bPtargetKdbg,
                                        0,
                                        bPtargetKdbg.Length);
                            
                            string outputDirName = System.IO.Path.GetDirectoryName(output);
                            if (!String.IsNullOrEmpty(outputDirName) && !System.IO.Directory.Exists(outputDirName))
                            {
                                System.IO.Directory.CreateDirectory(outputDirName);
                            }

                            fs = null;
                            try
                            {
                                // FileMode.Create truncates any existing file, so a failure
                                // partway through leaves a partly written file and returns
                                // ERROR_CANT_WRITE_FILE.
                                fs = new FileStream(output, FileMode.Create, FileAccess.Write);

                                // 固定ヘッダを作成
                                // The output file starts with an 8-byte header: the tag and
                                // version, each written with BitConverter in the byte order of the
                                // machine, which is little-endian on Windows. Seed key (32),
                                // expiration (32), encrypted key (1072), R1 (512) and C2 (128)
                                // follow, giving 1784 bytes in all.
                                fs.Write(System.BitConverter.GetBytes(BUILD_ENVIRONMENT_KEY_TAG), 0, 4);
                                fs.Write(System.BitConverter.GetBytes(BUILD_ENVIRONMENT_KEY_VERSION), 0, 4);

                                // The seed key and C2 come straight from the seed file, while the
                                // expiration, encrypted key and R1 come from the library, so the
                                // output mixes both sources in this fixed order.
                                fs.Write(bSeedKey, 0, bSeedKey.Length);
                                fs.Write(bExpiration, 0, bExpiration.Length);
                                fs.Write(ePKdbg, 0, ePKdbg.Length);
                                fs.Write(bPtargetKdbg, 0, bPtargetKdbg.Length);
                                fs.Write(bC2, 0, bC2.Length);
                            }
                            catch (System.Exception)
                            {
                                result = ERROR_CANT_WRITE_FILE;
                            }
                            finally
                            {
                                if (fs != null) fs.Close();
                            }

                        }
                    }
                    Marshal.FreeHGlobal(pPtargetKdbg);
                    Marshal.FreeHGlobal(pePKdbg);
                    Marshal.FreeHGlobal(pExpiration);

                    // Pubkeyライブラリを終了
                    _scePsmDrmGetTargetKdbgTerm();
                }
            }
            return result;
        }

        #endregion

        #region CXML to CPSM Conversion

        /// <summary>
        /// CXML Converts to CPSM.
        /// </summary>
        /// <param name="dstFile">The path to the file that was output.</param>
        /// <param name="srcFile">The path to the source CXML file.</param>
        public static int CompileMetadata(string dstFile, string srcFile, string option) {
            // Returns ERROR_SCRIPT_NOT_FOUND when neither script location exists,
            // ERROR_CANT_READ_FILE when srcFile is missing, ERROR_CANT_WRITE_FILE when the script
            // exits with a nonzero code, and SCE_OK otherwise.
            int result = ConstCommand.SCE_OK;

            // The script is located relative to the entry assembly, the running executable, not
            // relative to the assembly holding this class.
            Assembly myAsm = Assembly.GetEntryAssembly();
            string myLocation = myAsm.Location;

            const string PyScriptRelPath = @"..\..\src\misc\src\cxml\appinfo\appinfo_compiler.py";

            // The first candidate goes two folders up from the executable's folder into the source
            // tree; the fallback goes one folder up into PublishingUtility.
            string compilerDirPath = Path.GetDirectoryName(myLocation) + @"\" + PyScriptRelPath;

            if (!File.Exists(compilerDirPath)) { // アプリ情報コンバータが見つからない
                compilerDirPath = Path.GetDirectoryName(myLocation) + @"\..\PublishingUtility\cxml\appinfo\appinfo_compiler.py";
                if (!File.Exists(compilerDirPath)) {
                    Console.WriteLine("app information compiler script not found.");
                    return ERROR_SCRIPT_NOT_FOUND;
                }
            }

            if (result == ConstCommand.SCE_OK) {
                // Checked before the script runs, so a missing source file gives
                // ERROR_CANT_READ_FILE without starting a process.
                if (!File.Exists(srcFile)) {
                    return ERROR_CANT_READ_FILE;
                }

                // オプション
                if (String.Compare(option, "NULL", true) == 0) {
                    option = "";
                }
                // "NULL" in any case becomes an empty option and "-ignore_image" in any case
                // becomes "--ignore_image"; any other text is passed to the script unchanged.
                if (String.Compare(option, "-ignore_image", true) == 0) {
                    option = "--ignore_image";
                }

                // appinfo_compiler.pyに引数を渡して実行する
                const PsmDeviceExe.Utility.CommandType commandType = PsmDeviceExe.Utility.CommandType.Python;
                // The first argument is -E followed by the script path, so CommandType.Python is
                // expected to start a Python interpreter. The paths are quoted, but the option is
                // not, which lets several options pass as separate words.
                string arguments = @"-E ""{0}"" -o ""{1}"" {2} ""{3}""";

                // With option "NULL", the arguments become -E "<script>" -o "<dstFile>"
                // "<srcFile>", with two spaces where the empty option sits. Backslashes in the
                // script path are replaced with the platform separator, which changes nothing on
                // Windows.
                Process command = PsmDeviceExe.Utility.CmdStart(commandType, 
                                        String.Format(arguments, 
                                                        compilerDirPath.Replace('\\', Path.DirectorySeparatorChar),
                                                        dstFile,
                                                        option,
                                                        srcFile),
                                        true,
                                        false);

                // Process.ExitCode can only be read once the process has exited, so CmdStart has
                // to return a finished process here; any nonzero exit code is reported as
                // ERROR_CANT_WRITE_FILE.
                if (command.ExitCode != 0) {
                    result = ERROR_CANT_WRITE_FILE;
                }
                PsmDeviceExe.Utility.CmdEnd(command);
            }


            return result;
        }

        #endregion

        #endregion

    }
}
