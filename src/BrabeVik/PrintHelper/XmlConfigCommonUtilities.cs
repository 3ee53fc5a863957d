/*
 * Finds the app's local data folder for XML configuration and the subfolders under it, creating
 * each one on demand. Every folder helper first opens or creates the data folder and then a named
 * subfolder with OpenIfExists, so repeated calls return the same folder instead of failing.
 * Per-printer folder and file names join a file-safe form of the device's friendly name with a
 * persistent hash of its ID. A named system semaphore guards the add-or-update flag file. Device
 * IDs are read back from newline-separated text files, and an assembly attribute carries a single
 * name string.
 */
using System;
using System.Linq;
using System.Management;
using System.Threading;
using System.Security.AccessControl;
using System.Reflection;
using System.Security.Cryptography;

using Obrefen.Printers.Extensions.StoreApp.Utility;
using Obrefen.Printers.Extensions.Common.Utility;

using Windows.Storage;
using Windows.Storage.Streams;
using Windows.ApplicationModel;
using Windows.Devices.Enumeration;

using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace BrabeVik.PrintHelper
{
    public class XmlConfigCommonUtilities
    {
        public static readonly string XML_CONFIG_REGISTRY_KEY_PATH_AND_NAME = @"SOFTWARE\Obrefen\PrinterDriver\V5.0\Configuration";
        public static readonly string XML_CONFIG_SHOW_PARSE_ERRORS_REGISTRY_VALUE_NAME = "ShowParseErrors";
        public static readonly string XML_CONFIG_FILE_NAME = @"CommonConfiguration.xml";
        public static readonly string XML_CONFIG_SERVICE_START_FLAG_FILE_NAME = @"XmlConfigServiceStart.flag";
        public static readonly string XML_CONFIG_PERIODIC_REFRESH_FLAG_FILE_NAME = @"XmlConfigPeriodicRefresh.flag";
        public static readonly string XML_CONFIG_LOG_FILE_NAME = @"ObrefenPrintDriverConfiguration.log";
        public static readonly string XML_CONFIG_PRINTER_ADD_OR_UPDATE_FLAG_FILE_NAME = @"XmlConfigPrinterAddOrUpdate.flag";

        /// <summary>
        /// Device IDs are stored one per line, and ReadDeviceInformationIdsFromFile splits the file
        /// text on this character.
        /// </summary>
        public static readonly char XML_CONFIG_DEVICE_INFORMATION_ID_FILE_SEPARATOR_CHAR = '\n';

        public static readonly string XML_CONFIG_QUEUE_CONFIGURATION_XML = @"QueueConfiguration.xml";


        private static readonly string XML_CONFIG_DATA_FOLDER_NAME = @"ObrefenPrintDriverConfiguration";
        private static readonly string XML_CONFIG_TRIGGERS_FOLDER_NAME = @"XmlConfigTriggers";
        private static readonly string XML_CONFIG_PROCESSING_FOLDER_NAME = @"XmlConfigProcessing";
        private static readonly string XML_CONFIG_PRINTER_STATUS_TRACKING_FOLDER_NAME = @"StatusTracking";
        private static readonly string XML_CONFIG_TEST_PROCESSING_FOLDER_NAME = @"XmlConfigTestProcessing";

        /// <summary>
        /// Every process that opens a semaphore with this same name shares one count, so the name
        /// must stay the same across all users of the flag file.
        /// </summary>
        private static readonly string XML_CONFIG_PRINTER_ADD_OR_UPDATE_SEMAPHORE_UNIQUE_ID = @"{53DD789E-61CB-42C0-A155-1BB15FB0E308}";

        public static async Task<StorageFolder> OpenOrCreateXmlConfigDataFolderAsync()
        {
            // OpenIfExists returns the existing folder rather than throwing or creating a renamed
            // copy, so this is safe to call on every access.
            return await ApplicationData.Current.LocalFolder.CreateFolderAsync(XML_CONFIG_DATA_FOLDER_NAME, CreationCollisionOption.OpenIfExists).AsTask<StorageFolder>();
        }

        /// <summary>
        /// Returns the path of the data folder itself; no log file name is appended to it.
        /// </summary>
        public static string GetXmlConfigLogFilePath()
        {
            string sXmlConfigLogFilePath = "";

            // The async work runs on the thread pool and the caller blocks on it, so no
            // synchronization context is captured that could deadlock the wait. Exceptions come
            // out of GetResult.
            Task.Run(async () => {
                sXmlConfigLogFilePath = (await OpenOrCreateXmlConfigDataFolderAsync()).Path;
            }).GetAwaiter().GetResult();

            return sXmlConfigLogFilePath;
        }

        public static async Task<StorageFolder> OpenOrCreateXmlConfigProcessingFolderAsync()
        {
            return await (await OpenOrCreateXmlConfigDataFolderAsync().ConfigureAwait(false)).CreateFolderAsync(XML_CONFIG_PROCESSING_FOLDER_NAME, CreationCollisionOption.OpenIfExists).AsTask<StorageFolder>();
        }

        public static async Task<StorageFolder> OpenOrCreateXmlConfigPrinterStatusTrackingRootFolderAsync()
        {
            return await (await OpenOrCreateXmlConfigDataFolderAsync().ConfigureAwait(false)).CreateFolderAsync(XML_CONFIG_PRINTER_STATUS_TRACKING_FOLDER_NAME, CreationCollisionOption.OpenIfExists).AsTask<StorageFolder>();
        }

        /// <summary>
        /// Item1 is "name_hash" and Item2 is the hash alone; for a safe name X and hash H the
        /// result is ("X_H", "H"). The hash keeps names distinct for printers that share a friendly
        /// name.
        /// </summary>
        public static Tuple<string, string> CreateXmlConfigFileOrFolderNameFromPrinterDeviceInformation(DeviceInformation printerDeviceInformation)
        {
            var printerFriendlyName = ConversionUtilities.ConvertPrinterNameToSafeFileName(printerDeviceInformation.Name);
            var deviceInformationIdHashString = PersistentHash.ComputePersistentHashStringForString(printerDeviceInformation.Id);

            return new Tuple<string, string>($"{printerFriendlyName}_{deviceInformationIdHashString}", deviceInformationIdHashString);
        }

        public static async Task<StorageFolder> OpenOrCreateXmlConfigStatusTrackingFolderForPrinterAsync(DeviceInformation printerDeviceInformation, ILoggingAndAssertions loggingUtil)
        {
            try
            {
                // The folder is named from Item1, so each printer gets its own tracking folder
                // under the StatusTracking root.
                var ctFolder = (await OpenOrCreateXmlConfigPrinterStatusTrackingRootFolderAsync().ConfigureAwait(false)).CreateFolderAsync(CreateXmlConfigFileOrFolderNameFromPrinterDeviceInformation(printerDeviceInformation).Item1, CreationCollisionOption.OpenIfExists).AsTask<StorageFolder>();

                return await ctFolder.ConfigureAwait(false);
            }
            catch (Exception error)
            {
                // The error is logged and then rethrown, so callers still see the failure.
                loggingUtil.Unreachable($"Exception, {error.Message }, caught trying to open or create status tracking folder, {printerDeviceInformation.Name}");

                throw;
            }
        }

        public static async Task<StorageFolder> OpenOrCreateXmlConfigTriggersFolderAsync()
        {
            return await (await OpenOrCreateXmlConfigDataFolderAsync().ConfigureAwait(false)).CreateFolderAsync(XML_CONFIG_TRIGGERS_FOLDER_NAME, CreationCollisionOption.OpenIfExists).AsTask<StorageFolder>();
        }

        public static async Task<StorageFolder> OpenOrCreateXmlConfigTestProcessingFolderAsync()
        {
            return await (await OpenOrCreateXmlConfigDataFolderAsync().ConfigureAwait(false)).CreateFolderAsync(XML_CONFIG_TEST_PROCESSING_FOLDER_NAME, CreationCollisionOption.OpenIfExists).AsTask<StorageFolder>();
        }

        public static TrackableSemaphore CreateTrackableSemaphoreForPrinterAddOrUpdateFlagFile(ILoggingAndAssertions loggingUtil)
        {
            // An initial and maximum count of 1 makes the semaphore work as a cross-process lock.
            // If the named semaphore already exists, the existing one is opened and these counts
            // are ignored.
            var ts = new TrackableSemaphore(new Semaphore(1, 1, XML_CONFIG_PRINTER_ADD_OR_UPDATE_SEMAPHORE_UNIQUE_ID), loggingUtil);

            // The handle's hash code tags log lines so that each wrapper instance can be told
            // apart.
            loggingUtil.DbgLog1($"Create Printer Add or Update Flag File TrackableSemaphore {ts.SafeWaitHandle().GetHashCode()}");

            return ts;
        }

        public static async Task<string[]> ReadDeviceInformationIdsFromFile(StorageFile fileContainingDeviceInformationIds, ILoggingAndAssertions loggingUtil)
        {
            // Stays null when the file is empty or the read throws, so callers must handle null as
            // well as an empty array.
            string[] deviceInformationIdsList = null;

            try
            {
                string deviceInformationIdsString = await FileIO.ReadTextAsync(fileContainingDeviceInformationIds).AsTask().ConfigureAwait(false);

                if (!string.IsNullOrEmpty(deviceInformationIdsString))
                {
                    deviceInformationIdsList = deviceInformationIdsString.Split(XML_CONFIG_DEVICE_INFORMATION_ID_FILE_SEPARATOR_CHAR);

                    // Duplicates are removed, then empty entries are dropped. For example,
                    // "a\na\n\nb\n" splits to [a, a, "", b, ""], Distinct gives [a, "", b], and
                    // the filter leaves [a, b].
                    if (deviceInformationIdsList.Length > 0)
                        deviceInformationIdsList = deviceInformationIdsList.Distinct().Where(id => !string.IsNullOrEmpty(id)).ToArray();
                }
            }
            catch (Exception error)
            {
                // The exception is logged but not rethrown, so a failed read returns null.
                loggingUtil.Unreachable($"==== Exception, {error.Message}, reading DeviceInformation ID(s) in {fileContainingDeviceInformationIds.Name}");
            }

            return deviceInformationIdsList;
        }
    }


    /// <summary>
    /// Can only be applied to an assembly; the name given to the constructor is what the Name
    /// property returns.
    /// </summary>
    [AttributeUsage(AttributeTargets.Assembly)]
    public class PackageFolderName : System.Attribute
    {
        private string _strDisplayName;

        public PackageFolderName(string displayName)
        {
            this._strDisplayName = displayName;
        }

        public virtual string Name
        {
            get { return this._strDisplayName; }
        }
    }


}
