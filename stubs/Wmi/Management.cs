// Stand-in for WMI (System.Management): a query of Win32_ComputerSystemProduct is answered from this
// machine's identity (the DMI product UUID and serial where readable, else /etc/machine-id).
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class ManagementException : Exception
    {
        public ManagementException(string message) : base(message) { }
    }

    public class ManagementObject
    {
        private readonly Dictionary<string, object> _properties;
        internal ManagementObject(Dictionary<string, object> properties) { _properties = properties; }

        public object this[string propertyName] =>
            _properties.TryGetValue(propertyName, out object value) ? value : throw new ManagementException("Not found");
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        private readonly List<ManagementObject> _objects;
        internal ManagementObjectCollection(List<ManagementObject> objects) { _objects = objects; }
        public IEnumerator GetEnumerator() => _objects.GetEnumerator();
        public void Dispose() { } // holds no handle here
    }

    public class ManagementObjectSearcher : IDisposable
    {
        private readonly string _queryString;

        public ManagementObjectSearcher(string queryString) { _queryString = queryString; }
        public void Dispose() { } // holds no connection here

        public ManagementObjectCollection Get()
        {
            Match query = Regex.Match(_queryString, @"^\s*SELECT\s+(.+?)\s+FROM\s+(\w+)\s*$", RegexOptions.IgnoreCase);
            // Only Win32_ComputerSystemProduct is answered, and always with one object; real WMI
            // queries any class and reports an unknown one as an invalid class, where this stub
            // throws Invalid query.
            if (!query.Success || !query.Groups[2].Value.Equals("Win32_ComputerSystemProduct", StringComparison.OrdinalIgnoreCase))
            {
                throw new ManagementException("Invalid query");
            }

            // Only UUID and IdentifyingNumber exist here, while the real class also has Name,
            // Vendor, Version and more.
            var product = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
            {
                ["UUID"] = ReadFirst("/sys/class/dmi/id/product_uuid") ?? MachineIdAsUuid(),
                ["IdentifyingNumber"] = ReadFirst("/sys/class/dmi/id/product_serial") ?? "",
            };
            string[] wanted = query.Groups[1].Value.Split(',').Select(p => p.Trim()).ToArray();
            var selected = wanted.Contains("*") ? product : wanted.ToDictionary(p => p, p => product.TryGetValue(p, out object v) ? v : throw new ManagementException("Invalid query"));
            return new ManagementObjectCollection(new List<ManagementObject> { new ManagementObject(selected) });
        }

        private static string ReadFirst(string path)
        {
            try
            {
                string value = File.ReadAllText(path).Trim();
                return value.Length > 0 ? value.ToUpperInvariant() : null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static string MachineIdAsUuid()
        {
            string machineId = ReadFirst("/etc/machine-id") ?? ReadFirst("/var/lib/dbus/machine-id");
            return machineId == null ? null : Guid.ParseExact(machineId, "N").ToString().ToUpperInvariant();
        }
    }
}
