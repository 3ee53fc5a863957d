using System;
using System.IO;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PrintHelper.Tests
{
    /// <summary>
    /// A fresh PRINTHELPER_APPDATA for one test (inherited by the processes it starts), with the
    /// product's telemetry opt-out set so that nothing leaves this machine.
    /// </summary>
    public sealed class AppDataFolder : IDisposable
    {
        public string Path { get; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "PrintHelperTests-" + Guid.NewGuid().ToString("N"));

        public AppDataFolder()
        {
            Directory.CreateDirectory(Path);
            Environment.SetEnvironmentVariable("PRINTHELPER_APPDATA", Path);
            using (RegistryKey optOut = Registry.CurrentUser.CreateSubKey(@"Software\Classes\Local Settings\Printers\PropertyBags\Manufacturers\Obrefen"))
            {
                optOut.SetValue("ShareDiagnosticDataUser", "off");
            }
        }

        public string File(params string[] parts) => System.IO.Path.Combine(Path, System.IO.Path.Combine(parts));

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("PRINTHELPER_APPDATA", null);
            Directory.Delete(Path, true);
        }
    }
}
