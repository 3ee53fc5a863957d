// Stand-in for the Windows Runtime's package identity, app instances, resources and system profile:
// answered from the running program and this machine; instance keys are files under PRINTHELPER_APPDATA.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Windows.Foundation.Collections;
using Windows.Storage;

namespace Windows.ApplicationModel
{
    public struct PackageVersion
    {
        public ushort Major;
        public ushort Minor;
        public ushort Build;
        public ushort Revision;
    }

    public sealed class PackageId
    {
        private readonly AssemblyName _assemblyName = (Assembly.GetEntryAssembly() ?? Assembly.GetCallingAssembly()).GetName();

        public string Name => _assemblyName.Name;

        public PackageVersion Version => new PackageVersion
        {
            Major = (ushort)_assemblyName.Version.Major,
            Minor = (ushort)_assemblyName.Version.Minor,
            Build = (ushort)_assemblyName.Version.Build,
            Revision = (ushort)_assemblyName.Version.Revision
        };
    }

    public sealed class Package
    {
        public static Package Current { get; } = new Package();
        public PackageId Id { get; } = new PackageId();
    }

    /// <summary>A key belongs to the live process whose id is recorded in Instances/&lt;key&gt;.</summary>
    public sealed class AppInstance
    {
        private AppInstance(bool isCurrentInstance) { IsCurrentInstance = isCurrentInstance; }

        public bool IsCurrentInstance { get; }

        public static AppInstance FindOrRegisterInstanceForKey(string key)
        {
            string path = Path.Combine(StandIn.Folder("Instances"), key);
            int self = Process.GetCurrentProcess().Id;
            using (StandIn.Lock(path))
            {
                if (File.Exists(path) && int.TryParse(File.ReadAllText(path), out int owner) && owner != self && IsAlive(owner))
                {
                    return new AppInstance(false);
                }
                File.WriteAllText(path, self.ToString());
                return new AppInstance(true);
            }
        }

        // No activation host runs here, so there is no activation to hand over.
        public void RedirectActivationTo()
        {
        }

        private static bool IsAlive(int processId)
        {
            try
            {
                return !Process.GetProcessById(processId).HasExited;
            }
            catch (ArgumentException)
            {
                return false;
            }
        }
    }
}

namespace Windows.ApplicationModel.Core
{
    public static class CoreApplication
    {
        public static void Exit() => Environment.Exit(0);
    }
}

namespace Windows.ApplicationModel.Resources
{
    /// <summary>Reads the strings of &lt;name&gt;.resw beside the program; a missing string is "".</summary>
    public sealed class ResourceLoader
    {
        private readonly XDocument _resources;

        private ResourceLoader(string name)
        {
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name + ".resw");
            _resources = File.Exists(path) ? XDocument.Load(path) : new XDocument(new XElement("root"));
        }

        /// <summary>
        /// This works on any thread and needs no view, whereas on Windows GetForCurrentView throws
        /// on a thread that has no CoreWindow, such as a background thread.
        /// </summary>
        public static ResourceLoader GetForCurrentView(string name) => new ResourceLoader(name);
        public static ResourceLoader GetForViewIndependentUse(string name) => new ResourceLoader(name);

        public string GetString(string resource) =>
            (string)_resources.Root.Elements("data").FirstOrDefault(d => (string)d.Attribute("name") == resource)?.Element("value") ?? "";
    }
}

namespace Windows.ApplicationModel.Resources.Core
{
    public sealed class ResourceContext
    {
        private sealed class QualifierMap : IObservableMap<string, string>
        {
            private readonly Dictionary<string, string> _values = new Dictionary<string, string>
            {
                ["LayoutDirection"] = CultureInfo.CurrentUICulture.TextInfo.IsRightToLeft ? "RTL" : "LTR"
            };

            /// <summary>
            /// Only LayoutDirection is preset, and an unknown qualifier reads as null here, whereas
            /// Windows' map also holds Language, Scale, Contrast and other qualifiers and throws
            /// for a key it lacks.
            /// </summary>
            public string this[string key]
            {
                get => _values.TryGetValue(key, out string value) ? value : null;
                set => _values[key] = value;
            }
        }

        public static ResourceContext GetForCurrentView() => new ResourceContext();
        public IObservableMap<string, string> QualifierValues { get; } = new QualifierMap();
    }
}

namespace Windows.System.Profile
{
    public sealed class AnalyticsVersionInfo
    {
        /// <summary>This OS's version packed as Windows packs it: major, minor, build, revision in 16 bits each.</summary>
        public string DeviceFamilyVersion
        {
            get
            {
                Version v = Environment.OSVersion.Version;
                ulong packed = (ulong)(ushort)Math.Max(v.Major, 0) << 48 | (ulong)(ushort)Math.Max(v.Minor, 0) << 32
                    | (ulong)(ushort)Math.Max(v.Build, 0) << 16 | (ushort)Math.Max(v.Revision, 0);
                return packed.ToString(CultureInfo.InvariantCulture);
            }
        }
    }

    public static class AnalyticsInfo
    {
        public static AnalyticsVersionInfo VersionInfo { get; } = new AnalyticsVersionInfo();
    }
}
