using System;
using System.IO;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PrintHelper.Tests
{
    /// <summary>
    /// A fresh PRINTHELPER_APPDATA for one test (inherited by the processes it starts), with the
    /// product's telemetry opt-out set so that nothing leaves this machine; the opt-out is restored
    /// afterwards.
    /// </summary>
    public sealed class AppDataFolder : IDisposable
    {
        public const string OptOutKey = @"Software\Classes\Local Settings\Printers\PropertyBags\Manufacturers\Obrefen";

        private readonly SavedRegistryValue _optOut = new SavedRegistryValue(Registry.CurrentUser, OptOutKey, "ShareDiagnosticDataUser");

        public string Path { get; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "PrintHelperTests-" + Guid.NewGuid().ToString("N"));

        public AppDataFolder()
        {
            Directory.CreateDirectory(Path);
            Environment.SetEnvironmentVariable("PRINTHELPER_APPDATA", Path);
            _optOut.Key.SetValue("ShareDiagnosticDataUser", "off");
            _optOut.Key.Flush();
        }

        public string File(params string[] parts) => System.IO.Path.Combine(Path, System.IO.Path.Combine(parts));

        public void Dispose()
        {
            _optOut.Dispose();
            Environment.SetEnvironmentVariable("PRINTHELPER_APPDATA", null);
            Directory.Delete(Path, true);
        }
    }

    /// <summary>
    /// Opens (creating) a registry key for a test; disposing it puts the value back as it was and
    /// removes the keys that were created.
    /// </summary>
    public sealed class SavedRegistryValue : IDisposable
    {
        private readonly RegistryKey _root;
        private readonly string _name;
        private readonly string _createdKey;
        private readonly object _value;
        private readonly RegistryValueKind _kind;

        public SavedRegistryValue(RegistryKey root, string subkey, string name)
        {
            _root = root;
            _name = name;
            string[] parts = subkey.Split('\\');
            for (int i = 1; i <= parts.Length && _createdKey == null; i++)
            {
                using (RegistryKey existing = root.OpenSubKey(string.Join("\\", parts, 0, i)))
                {
                    _createdKey = existing == null ? string.Join("\\", parts, 0, i) : null;
                }
            }
            Key = root.CreateSubKey(subkey);
            _value = Key.GetValue(name);
            _kind = _value == null ? RegistryValueKind.Unknown : Key.GetValueKind(name);
        }

        public RegistryKey Key { get; }

        public void Dispose()
        {
            if (_value != null)
            {
                Key.SetValue(_name, _value, _kind);
            }
            else
            {
                Key.DeleteValue(_name, false);
            }
            Key.Dispose();
            if (_createdKey != null)
            {
                _root.DeleteSubKeyTree(_createdKey);
            }
        }
    }
}
