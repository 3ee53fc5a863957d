using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Windows.Devices.Enumeration;

namespace Obrefen.Printers.Extensions.StoreApp.Devices
{
    public static class DeviceEnumerationUtilities
    {
        /// <summary>
        /// The printer interfaces that the system knows, the same ones PhysicalDeviceWatcher watches.
        /// </summary>
        public static async Task<List<DeviceInformation>> EnumerateAssociatedPrintersAsync()
        {
            return (await DeviceInformation.FindAllAsync(PhysicalDeviceWatcher.printerSelector)).ToList();
        }
    }
}
