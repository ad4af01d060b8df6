using System;

namespace PsmDeviceExe
{
    public partial class VitaSerialPort
    {
        /// <summary>
        /// Writes len bytes of buf from offset to the device through scePsmHTWriteFile, as Read
        /// reads through scePsmHTReadFile.
        /// </summary>
        public unsafe void Write(byte[] buf, int offset, int len) {
            if (offset < 0 || len < 0 || (len + offset) > buf.Length) {
                throw new ArgumentException();
            }
            fixed (byte* pp = buf) {
                UInt32 written;
                int ret;
                if (IntPtr.Size == 8) {
                    ret = ScePsmHT64.WriteFile(SCE_HOST_TRANSPORT_SRC_DBG, this.handle, new IntPtr(pp + offset), (UInt32)len, out written);
                } else {
                    ret = ScePsmHT32.WriteFile(SCE_HOST_TRANSPORT_SRC_DBG, this.handle, new IntPtr(pp + offset), (UInt32)len, out written);
                }

                // Like the Win32 WriteFile it stands for, the transport returns 0 for failure.
                if (ret == 0) {
                    throw new System.IO.IOException("Could not write to port '" + portName + "'");
                }
            }
        }
    }
}
