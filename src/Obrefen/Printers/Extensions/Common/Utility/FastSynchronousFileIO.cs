using System;
using System.Runtime.InteropServices;
using System.Text;
#pragma warning disable 95

namespace Obrefen.Printers.Extensions.Common.Utility
{
    /// <summary>
    /// File reads and writes through the C runtime; failures show up as false, null or a nonzero
    /// errno rather than as exceptions.
    /// </summary>
    public class FastSynchronousFileIO
    {
        /// <summary>
        /// Fast, synchronous, write to file. Returns true on success.
        /// </summary>
        /// <param name="path">The full path to the output file.</param>
        /// <param name="text">The string content to be written.</param>
        /// <remarks>
        /// This function does not seek; it appends or rewrites files.
        /// </remarks>
        public static bool FastSynchronousWriteStringToFile(string path, string text, bool append)
        {
            // Returns false when the file cannot be opened, fewer bytes are written than
            // requested, or closing fails.
            bool succeeded = false;

            // Make sure we have Unix carriage return semantics. This method does not check.
            text = text.Replace("\r\n", "\n");

            // UTF-8 without a byte order mark, after the CRLF to LF step above.
            byte[] bytesToWrite = Encoding.UTF8.GetBytes(text);

            int errno;

            IntPtr pFile;
            // Mode "a" adds to the end of the file and "w" truncates it first; neither seeks. Binary
            // ("b") so that LF is written as LF.
            errno = _wfopen_s(out pFile, path, append ? "ab" : "wb" );
            ObrefenDebug.DEBUG_ASSERT(errno == 0, string.Format("fopen() to write returned {0} for {1}", errno, path));
            if (errno == 0)
            {
                // fwrite is called with element size 1, so its return value is a byte count
                // comparable with this length.
                IntPtr lenBytesToWrite = (IntPtr)bytesToWrite.Length;
                IntPtr lenBytesWritten = fwrite(bytesToWrite, (IntPtr)1, lenBytesToWrite, pFile);
                errno = fclose(pFile);
                // Close is checked too, because buffered data is only flushed to disk by fclose.
                if (errno == 0 && lenBytesWritten == lenBytesToWrite)
                {
                    succeeded = true;
                }
            }

            return succeeded;
        }

        /// <summary>
        /// This p/invoke to a native Win32 method obtains info about the last file time.
        /// Unlike the .NET File API method, this method doesn't fail when another thread has a file open for read.
        /// </summary>
        public static long FastSynchronousGetLastFileWriteTime(string filePath)
        {
            int status;
            Stat64 stat;
            status = _wstat64(filePath, out stat);
            // Seconds since the Unix epoch; 0 means the file could not be stat'ed.
            if (status == 0) return stat.st_mtime;
            return 0;
        }

        /// <summary>
        /// This method reads a source synchronously from a file as UTF8.
        /// </summary>
        /// <param name="path">full path to the file</param>
        /// <returns>string content read from the file.</returns>
        public static string FastSynchronousReadTextFile(string path)
        {
            // Null when the file cannot be opened, and then null is returned.
            byte[] inContent = FastSynchronousReadFile(path);
            string outContent = inContent == null ? null : System.Text.Encoding.UTF8.GetString(inContent);       /* Encoding leaves byte order marks in place. */
            return outContent;
        }

        /// <summary>
        /// This method reads a source synchronously from a file.
        /// </summary>
        /// <param name="path">full path to the file</param>
        /// <returns>byte[] content read from the file.</returns>
        public static byte[] FastSynchronousReadFile(string path)
        {
            uint fileLength = 0;
            byte[] content = null;
            int errno;
            IntPtr pFile;
            errno = _wfopen_s(out pFile, path, "rb");
            // errno 2 (file not found) is an expected result and is not asserted.
            ObrefenDebug.DEBUG_ASSERT(errno == 0 || errno == 2, string.Format("fopen() to read returned {0} for {1}", errno, path));

            if (errno == 0)
            {
                errno = fseek(pFile, 0, SEEK_END);
                if (errno == 0)
                {
                    // Length comes from seeking to the end; ftell returns a 32-bit value, so files
                    // of 4 GB and over do not fit.
                    fileLength = ftell(pFile);
                }
                if (errno == 0)
                {
                    errno = fseek(pFile, 0, SEEK_SET);
                }
                if (errno == 0)
                {
                    // The count returned by fread is not checked, so a short read leaves the tail
                    // of the array zeroed.
                    content = new byte[fileLength];
                    IntPtr count = fread(content, (IntPtr)1, (IntPtr)fileLength, pFile);
                }
                // The close result replaces errno but does not change what is returned.
                errno = fclose(pFile);
            }
            return content;
        }

        /// <summary>
        /// Get the length of a file.
        /// </summary>
        /// <param name="path">full path to the file</param>
        /// <returns>file size on disk.</returns>
        public static (uint fileLength, int errno) FastSynchronousGetFileSize(string path)
        {
            uint fileLength = 0;
            int errno;
            IntPtr pFile;
            // Opened in text mode, yet the size comes from the end position, which is the byte
            // length on disk.
            errno = _wfopen_s(out pFile, path, "r");
            ObrefenDebug.DEBUG_ASSERT(errno == 0 || errno == 2, string.Format("fopen() to read returned {0} for {1}", errno, path));
            if (errno == 0)
            {
                errno = fseek(pFile, 0, SEEK_END);
                if (errno == 0)
                {
                    fileLength = ftell(pFile);
                }
                errno = fclose(pFile);
            }
            // On success errno is the fclose result; otherwise it is the open or seek error and
            // the length stays 0.
            return (fileLength, errno);
        }

        #region p/invokes

        /// <summary>
        /// Field types and order must match the native _stat64 layout, because the runtime writes
        /// straight into this struct.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct Stat64
        {
            public uint st_dev;
            public ushort st_ino;
            public ushort st_mode;
            public short st_nlink;
            public short st_uid;
            public short st_gid;
            public uint st_rdev;
            public long st_size;
            public long st_atime;
            public long st_mtime;
            public long st_ctime;
        }

        private static readonly int SEEK_CUR = 1;
        private static readonly int SEEK_END = 2;
        private static readonly int SEEK_SET = 0;

        /// Return Type: errno_t->int
        ///filename: char*
        ///Mode: char*
        [DllImport("msvcrt.dll", EntryPoint = "_wfopen_s", CallingConvention = CallingConvention.Cdecl, SetLastError = true, CharSet = CharSet.Unicode, ExactSpelling = true)]
        private static extern int _wfopen_s(out IntPtr pFile, [MarshalAs(UnmanagedType.LPWStr)] string filename, [MarshalAs(UnmanagedType.LPWStr)] string mode);

        /// Return Type: size_t->unsigned int
        ///buffer: void*
        ///elementSize: size_t->unsigned int
        ///count: size_t->unsigned int
        ///file: NULL_struct_185*
        [DllImport("msvcrt.dll", EntryPoint = "fread", SetLastError = true, ExactSpelling = true)]
        private static extern System.IntPtr fread([Out()] [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 2)] byte[] buffer, System.IntPtr elementSize, IntPtr count, System.IntPtr file);

        /// Return Type: size_t->unsigned int
        ///buffer: void*
        ///size: size_t->unsigned int
        ///number: size_t->unsigned int
        ///file: NULL_struct_185*
        [DllImport("msvcrt.dll", EntryPoint = "fwrite", SetLastError = true, ExactSpelling = true)]
        private static extern System.IntPtr fwrite([In()] [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 2)] byte[] buffer, System.IntPtr size, System.IntPtr number, System.IntPtr file);

        /// Return Type: int
        ///stream: NULL_struct_185*
        [DllImport("msvcrt.dll", EntryPoint = "fclose", SetLastError = true, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
        public static extern int fclose(IntPtr stream);

        /// Return Type: int
        ///pFile: FILE*
        ///offset: long
        ///origin: int
        [DllImport("msvcrt.dll", EntryPoint = "fseek", SetLastError = true, ExactSpelling = true)]
        private static extern int fseek(System.IntPtr pFile, uint offset, int origin);

        /// Return Type: long
        ///pFile: FILE*
        [DllImport("msvcrt.dll", EntryPoint = "ftell", SetLastError = true, ExactSpelling = true)]
        private static extern uint ftell(System.IntPtr pFile);

        /// Return Type: int
        ///path: char*
        ///buffer: stat64*
        [DllImport("msvcrt.dll", EntryPoint = "_wstat64", CallingConvention = CallingConvention.Cdecl, SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern int _wstat64([MarshalAs(UnmanagedType.LPWStr)] string path, out Stat64 stat64);
        #endregion
    }
}
