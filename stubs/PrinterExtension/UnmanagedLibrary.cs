// Stand-in for the printer-extension sample's UnmanagedLibrary, written from PrintHelper's calls: loads
// a native library with dlopen (<name>.dll is lib<name>.so beside the program) and hands out its
// exports as delegates.
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace Microsoft.Samples.Printing.PrinterExtension
{
    public sealed class UnmanagedLibrary : IDisposable
    {
        private const int RTLD_NOW = 2;

        [DllImport("libdl.so.2")]
        private static extern IntPtr dlopen(string fileName, int flags);

        [DllImport("libdl.so.2")]
        private static extern IntPtr dlsym(IntPtr handle, string symbol);

        [DllImport("libdl.so.2")]
        private static extern int dlclose(IntPtr handle);

        [DllImport("libdl.so.2")]
        private static extern IntPtr dlerror();

        private IntPtr _handle;

        public UnmanagedLibrary(string fileName, bool bDebug)
        {
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "lib" + Path.GetFileNameWithoutExtension(fileName) + ".so");
            _handle = dlopen(path, RTLD_NOW);
            if (_handle == IntPtr.Zero)
            {
                throw new DllNotFoundException($"Unable to load library '{fileName}': {Marshal.PtrToStringAnsi(dlerror())}");
            }
        }

        /// <summary>The export as a delegate, or null when the library has no such export.</summary>
        public TDelegate GetUnmanagedFunction<TDelegate>(string functionName) where TDelegate : class
        {
            IntPtr function = dlsym(_handle, functionName);
            return function == IntPtr.Zero ? null : (TDelegate)(object)Marshal.GetDelegateForFunctionPointer(function, typeof(TDelegate));
        }

        public void Dispose()
        {
            if (_handle != IntPtr.Zero)
            {
                dlclose(_handle);
                _handle = IntPtr.Zero;
            }
        }
    }
}
