namespace PsmDeviceDll
{
    /// <summary>
    /// Signature for the native call that takes the adb executable path; returns a status code.
    /// </summary>
    delegate int scePsmDevSetAdbExePath(string path);
}
