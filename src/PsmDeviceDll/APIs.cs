/*
 * Declares the delegate signatures, each returning an int, through which the program calls native
 * functions for devices, packages, data encryption and key generation. Nothing here holds state or
 * code; callers bind each delegate to a native entry point and then invoke it. The key delegates
 * come in groups whose Init member takes version, environment and proxy settings and whose Term
 * member takes nothing.
 */
using System;
using System.Text;

namespace PsmDeviceDll
{
    /// <summary>
    /// Takes only a path and no device GUID, unlike the device calls below.
    /// </summary>
    delegate int scePsmDevSetAdbExePath(string path);

    // Device library (PsmDeviceFuncBinding). Each device call takes the device's GUID first.
    delegate int scePsmDevListDevices(ScePsmDevice[] devices);
    delegate int scePsmDevInstall(Guid guid, string packageFile, string appName);
    delegate int scePsmDevUninstall(Guid guid, string appName);
    delegate int scePsmDevListApplications(Guid guid, ScePsmApplication[] apps);
    delegate int scePsmDevLaunch(Guid guid, string appName, string option1, string option2, string option3, string logWaiting, string endLog);
    delegate int scePsmDevLaunchUnity(Guid guid, string appName, int argc, string[] argv);
    delegate int scePsmDevLaunchDev(Guid guid, string appName, string endLog);
    delegate int scePsmDevKill(Guid guid);
    delegate int scePsmDevGetPsmAppStatus(Guid guid);
    delegate int scePsmDevRequestEndPsmApp(Guid guid, string message);
    delegate int scePsmDevResponseEndPsmApp(Guid guid, int code, string message);
    /// <summary>
    /// A StringBuilder argument is marshalled as a writable character buffer, so the caller sizes
    /// it and passes that size alongside.
    /// </summary>
    delegate int scePsmDevGetLog(Guid guid, string filter, StringBuilder line, int size);
    delegate int scePsmDevClearLog(Guid guid);
    /// <summary>
    /// Same buffer pattern as the log call, for the error text.
    /// </summary>
    delegate int scePsmDevGetErrStr(Guid guid, StringBuilder text, int size);
    delegate int scePsmDevGetDeviceSeed(Guid guid, string seedFile);
    delegate int scePsmDevSetAppExeKey(Guid guid, string keyFile);
    delegate int scePsmDevExistAppExeKey(Guid guid, string accountId, string titleIdentifier, string env);
    delegate int scePsmDevGetDeviceFile(Guid guid, string deviceFile, string hostFile);
    delegate int scePsmDevDelDeviceFile(Guid guid, string deviceFile);
    delegate int scePsmDevGetAgentVersion(Guid guid);
    /// <summary>
    /// Argument order differs between these package calls: the package file comes first here, but
    /// the directory comes first when extracting.
    /// </summary>
    delegate int scePsmDevCreatePackage(string packageFile, string directory);
    delegate int scePsmDevExtractPackage(string directory, string packageFile);
    /// <summary>
    /// The output file comes first, then the package and the entry name inside it.
    /// </summary>
    delegate int scePsmDevPickFileFromPackage(string outFile, string packageFile, string nameInPackage);

    // Encrypter (ExCmdEdata): one file of the given type with the bytes of the two key files.
    delegate int scePsmEdataEncrypt(string inputFile, string outputFile, string type, byte[] publisherKey, int publisherKeySize,
                                    byte[] appKey, int appKeySize);

    // Key generator, host key and target key libraries (ExCmdPubUtil).
    delegate int scePsmDrmGenerateKpubInit(string pu_ver, string env, string proxyServer, int proxyPort);
    /// <summary>
    /// The PKCS#12 data comes back as an unmanaged pointer plus its size; the release delegate
    /// below takes that same IntPtr type.
    /// </summary>
    delegate int scePsmDrmGenerateKpub(string signInID, string password, string commonName, ScePsmDrmKpubUploadState uploadState,
                                       out IntPtr devPkcs12, out int devPkcs12Size, IntPtr certCommonName, IntPtr certCreateTime);
    delegate int scePsmDrmGenerateQaKpub(string signInID, string password, string commonName, ScePsmDrmKpubUploadState uploadState,
                                         out IntPtr devPkcs12, out int devPkcs12Size, IntPtr certCommonName, IntPtr certCreateTime);
    /// <summary>
    /// The certificate fields are raw pointers with no length argument, so their buffers are
    /// allocated and read by the caller.
    /// </summary>
    delegate int scePsmDrmGetCertInfo(IntPtr devPkcs12, int devPkcs12Size, IntPtr certCommonName, IntPtr certCreateTime);
    delegate int scePsmDrmGetAccountId(IntPtr devPkcs12, int devPkcs12Size, IntPtr accountId);
    delegate int scePsmDrmReleaseDevPkcs12(IntPtr devPkcs12);
    delegate int scePsmDrmGenerateKpubTerm();
    delegate int scePsmDrmGetHostKdbgInit(string pu_ver, string env, string proxyServer, int proxyPort);
    /// <summary>
    /// Here the PKCS#12 data is a managed byte array rather than an IntPtr, so pointer data must be
    /// copied into an array before this call.
    /// </summary>
    delegate int scePsmDrmGetHostKdbg(string signInID, string password, string titleIdentifier, Byte[] devPkcs12, int devPkcs12Size,
                                      IntPtr hostKdbg, IntPtr expiration);
    delegate int scePsmDrmGetHostKdbgTerm();
    delegate int scePsmDrmGetTargetKdbgInit(string pu_ver, string env, string proxyServer, int proxyPort);
    delegate int scePsmDrmGetTargetKdbg(string signInID, string password, byte[] c1, string titleIdentifier, Byte[] devPkcs12,
                                        int devPkcs12Size, IntPtr pR1, IntPtr peTargetKdbg, IntPtr pExpiration);
    /// <summary>
    /// Same as the target call above, but it also takes QA PKCS#12 data and a 64-bit account id.
    /// </summary>
    delegate int scePsmDrmGetTitleQaTargetKdbg(string signInID, string password, byte[] c1, string titleIdentifier, Byte[] qaPkcs12,
                                               int qaPkcs12Size, Int64 devAccountId, IntPtr pR1, IntPtr peTargetKdbg, IntPtr pExpiration);
    delegate int scePsmDrmGetTargetKdbgTerm();
}
