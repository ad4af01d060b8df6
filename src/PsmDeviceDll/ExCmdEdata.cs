using System;
using System.IO;
using System.Runtime.InteropServices;

namespace PsmDeviceDll
{
    /// <summary>
    /// Wrapping the encrypter dll: encrypts every file of a directory.
    /// </summary>
    /// <remarks>
    /// As in ExCmdPubUtil, the native function is held as a delegate; Initialize assigns the dll
    /// matching the bit number of the process.
    /// </remarks>
    internal static class ExCmdEdata {
        #region Constant

        const string PATH_PSM_ENCRYPTER32_DLL = @"..\lib\psm_encrypter32.dll";
        const string PATH_PSM_ENCRYPTER64_DLL = @"..\lib\psm_encrypter64.dll";

        /// <summary>
        /// The type that copies files as they are, without keys.
        /// </summary>
        const string TYPE_PLAIN = "Plain";

        /// <summary>
        /// How many folders deep a file may lie under the input directory.
        /// </summary>
        const int MAX_DIRECTORY_DEPTH = 8;

        const int ERROR_CANT_READ_FILE = unchecked((int)0x80010004);
        const int ERROR_DIRECTORY_NOT_FOUND = unchecked((int)0x80010101);
        const int ERROR_DIRECTORY_TOO_DEEP = unchecked((int)0x80010102);
        const int ERROR_NO_FILE = unchecked((int)0x80010103);
        const int ERROR_ONLY_PLAIN = unchecked((int)0x80010104);
        const int ERROR_PLAIN = unchecked((int)0x80010105);
        const int ERROR_SAME_DIRECTORY = unchecked((int)0x80010106);
        #endregion

        #region dll import

        public static scePsmEdataEncrypt _scePsmEdataEncrypt;

        [DllImport(PATH_PSM_ENCRYPTER32_DLL, EntryPoint = "scePsmEdataEncrypt", CharSet = CharSet.Ansi, BestFitMapping = false, ThrowOnUnmappableChar = true)]
        private static extern int scePsmEdataEncrypt_32(string inputFile, string outputFile, string type, [In] byte[] publisherKey,
                                                        int publisherKeySize, [In] byte[] appKey, int appKeySize);

        [DllImport(PATH_PSM_ENCRYPTER64_DLL, EntryPoint = "scePsmEdataEncrypt", CharSet = CharSet.Ansi, BestFitMapping = false, ThrowOnUnmappableChar = true)]
        private static extern int scePsmEdataEncrypt_64(string inputFile, string outputFile, string type, [In] byte[] publisherKey,
                                                        int publisherKeySize, [In] byte[] appKey, int appKeySize);
        #endregion

        /// <summary>
        /// Initialization process.
        /// </summary>
        public static void Initialize() {
            if (IntPtr.Size == 4) {
                _scePsmEdataEncrypt = new scePsmEdataEncrypt(scePsmEdataEncrypt_32);
            } else {
                _scePsmEdataEncrypt = new scePsmEdataEncrypt(scePsmEdataEncrypt_64);
            }
        }

        /// <summary>
        /// Puts every file under inputDir at the same relative path under outputDir, one native
        /// call per file. Plain takes "NULL" for both key files; every other type takes both.
        /// </summary>
        public static int EncryptDirectory(string outputDir, string inputDir, string type, string publisherKeyFile, string appKeyFile) {
            if (!Directory.Exists(inputDir)) {
                return ERROR_DIRECTORY_NOT_FOUND;
            }
            string input = Path.GetFullPath(inputDir).TrimEnd(Path.DirectorySeparatorChar);
            string output = Path.GetFullPath(outputDir).TrimEnd(Path.DirectorySeparatorChar);
            if (input == output) {
                return ERROR_SAME_DIRECTORY;
            }

            bool plain = (String.Compare(type, TYPE_PLAIN, true) == 0);
            bool noPublisherKey = (String.Compare(publisherKeyFile, "NULL", true) == 0);
            bool noAppKey = (String.Compare(appKeyFile, "NULL", true) == 0);
            if (!plain && (noPublisherKey || noAppKey)) {
                return ERROR_ONLY_PLAIN;
            }
            if (plain && (!noPublisherKey || !noAppKey)) {
                return ERROR_PLAIN;
            }

            byte[] publisherKey = null;
            byte[] appKey = null;
            if (!plain) {
                try {
                    publisherKey = File.ReadAllBytes(publisherKeyFile);
                    appKey = File.ReadAllBytes(appKeyFile);
                } catch (Exception) {
                    return ERROR_CANT_READ_FILE;
                }
            }

            string[] files = Directory.GetFiles(input, "*", SearchOption.AllDirectories);
            if (files.Length == 0) {
                return ERROR_NO_FILE;
            }
            foreach (string file in files) {
                if (file.Substring(input.Length + 1).Split(Path.DirectorySeparatorChar).Length - 1 > MAX_DIRECTORY_DEPTH) {
                    return ERROR_DIRECTORY_TOO_DEEP;
                }
            }

            foreach (string file in files) {
                string outputFile = output + file.Substring(input.Length);
                Directory.CreateDirectory(Path.GetDirectoryName(outputFile));
                int result = _scePsmEdataEncrypt(file, outputFile, type,
                                                 publisherKey, plain ? 0 : publisherKey.Length,
                                                 appKey, plain ? 0 : appKey.Length);
                if (result != ConstCommand.SCE_OK) {
                    return result;
                }
            }
            return ConstCommand.SCE_OK;
        }
    }
}
