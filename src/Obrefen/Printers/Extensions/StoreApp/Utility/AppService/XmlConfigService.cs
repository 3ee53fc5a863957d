/*
 * Runs one polling service per named mutex that turns flag files in a triggers folder into
 * per-printer work. Start takes the mutex, creates the folders, and drops a service-start flag so
 * that the first pass covers every printer. It then hooks the printer watcher and polls until the
 * shutdown event is set. Each flag file is moved to the processing folder under the semaphore that
 * also guards the watcher's appends, resolved to a list of printers, and recorded by writing a
 * hash of the current queue configuration into each printer's status tracking folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using Windows.Devices.Enumeration;
using Windows.Storage;
using BrabeVik.PrintHelper;
using Obrefen.Printers.Extensions.StoreApp.Devices;

namespace Obrefen.Printers.Extensions.StoreApp.Utility.AppService
{
    /// <summary>
    /// The XML configuration service of instance 200: processes the flag files dropped into the
    /// triggers folder, for every printer (service start, periodic refresh) or for the printers
    /// whose ids an add-or-update flag lists, and records in each printer's status tracking folder
    /// which QueueConfiguration.xml it was processed against. Printers that are added or updated
    /// while it runs are appended to the add-or-update flag.
    /// </summary>
    public class XmlConfigService
    {
        /// <summary>
        /// A named system mutex is visible to every process that opens the same name, so only one
        /// service runs at a time.
        /// </summary>
        private static readonly string XML_CONFIG_SERVICE_MUTEX_NAME = @"XmlConfigService_{5C2F3A0E-8B0D-4C57-9E43-6C2D1B7A9F10}";
        private static readonly string XML_CONFIG_STATUS_RECORD_FILE_NAME = XmlConfigCommonUtilities.XML_CONFIG_QUEUE_CONFIGURATION_XML + ".status";
        /// <summary>
        /// Pause between polls of the triggers folder; the wait ends early once shutdown is
        /// requested.
        /// </summary>
        private static readonly int XML_CONFIG_TRIGGERS_POLL_INTERVAL_MS = 500;

        /// <summary>
        /// Set by ShutdownXmlConfigService; the polling loop checks it before each pass and before
        /// each flag file.
        /// </summary>
        private readonly ManualResetEventSlim _shutdownRequested = new ManualResetEventSlim(false);
        private XmlConfigLogger _loggingUtil;
        private TrackableSemaphore _printerAddOrUpdateSemaphore;
        private PhysicalDeviceWatcher _physicalDeviceWatcher;

        /// <summary>
        /// The ShowParseErrors value under the XML configuration key (HKLM); false when absent.
        /// Never throws, since it is called from catch blocks.
        /// </summary>
        public static bool IsShowParseErrorsForXmlConfig()
        {
            try
            {
                // The 64-bit view is opened explicitly, so the same key is read whether the
                // process is 32- or 64-bit; a missing key leaves regKey null, and the method
                // returns false.
                using (RegistryKey localMachineKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (RegistryKey regKey = localMachineKey?.OpenSubKey(XmlConfigCommonUtilities.XML_CONFIG_REGISTRY_KEY_PATH_AND_NAME))
                {
                    object value = regKey?.GetValue(XmlConfigCommonUtilities.XML_CONFIG_SHOW_PARSE_ERRORS_REGISTRY_VALUE_NAME);
                    // A stored 1 reads as true and 0 as false; a string that Convert.ToInt32 can't
                    // parse throws, and the catch below turns that into false.
                    return value != null && Convert.ToInt32(value) != 0;
                }
            }
            catch (Exception e)
            {
                Logging.LogErr("IsShowParseErrorsForXmlConfig could not read the registry: " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Runs the service until ShutdownXmlConfigService is called, unless another one already
        /// runs.
        /// </summary>
        public void StartXmlConfigServiceIfNotAlreadyRunning()
        {
            _loggingUtil = XmlConfigLogger.CreateInstanceAndEnsureSingletonIsEstablished("XmlConfigService");
            // The mutex is tried with a zero argument instead of being waited on; when it is not
            // owned afterwards, the call treats the service as already running and returns.
            using (var serviceMutex = new TrackableMutex(new Mutex(false, XML_CONFIG_SERVICE_MUTEX_NAME), _loggingUtil))
            using (new XmlConfigOwnedLock(serviceMutex, 0, _loggingUtil))
            {
                if (!serviceMutex.Owned)
                {
                    _loggingUtil.LogFlow1("XML Config Service is already running");
                    return;
                }

                _loggingUtil.LogFlow1("XML Config Service starting");
                // GetResult blocks this thread, which stays in this method until shutdown.
                StorageFolder triggersFolder = XmlConfigCommonUtilities.OpenOrCreateXmlConfigTriggersFolderAsync().GetAwaiter().GetResult();
                StorageFolder processingFolder = XmlConfigCommonUtilities.OpenOrCreateXmlConfigProcessingFolderAsync().GetAwaiter().GetResult();
                XmlConfigCommonUtilities.OpenOrCreateXmlConfigPrinterStatusTrackingRootFolderAsync().GetAwaiter().GetResult();
                // The service-start flag name maps to a full printer enumeration, so the first
                // pass configures every printer; the file's text is only the start time.
                File.WriteAllText(Path.Combine(triggersFolder.Path, XmlConfigCommonUtilities.XML_CONFIG_SERVICE_START_FLAG_FILE_NAME), DateTime.Now.ToString("o"));

                _printerAddOrUpdateSemaphore = XmlConfigCommonUtilities.CreateTrackableSemaphoreForPrinterAddOrUpdateFlagFile(_loggingUtil);
                _physicalDeviceWatcher = new PhysicalDeviceWatcher();
                _physicalDeviceWatcher.DeviceAdded += OnPrinterAdded;
                _physicalDeviceWatcher.DeviceUpdated += OnPrinterUpdated;
                _physicalDeviceWatcher.Start();

                // Each pass lists the flag files present at that moment and handles them one at a
                // time; files dropped during a pass are seen on the next one.
                while (!_shutdownRequested.IsSet)
                {
                    foreach (StorageFile flagFile in triggersFolder.GetFilesAsync().GetAwaiter().GetResult())
                    {
                        if (_shutdownRequested.IsSet)
                        {
                            break;
                        }
                        ProcessFlagFileAsync(flagFile, processingFolder).GetAwaiter().GetResult();
                    }
                    _shutdownRequested.Wait(XML_CONFIG_TRIGGERS_POLL_INTERVAL_MS);
                }
                _loggingUtil.LogFlow1("XML Config Service stopped");
            }
        }

        /// <summary>
        /// Stops the processing and the printer watcher's handlers; no configuration is done during
        /// shutdown. May be called more than once.
        /// </summary>
        public void ShutdownXmlConfigService()
        {
            try
            {
                // The watcher is still null when Start returned at the mutex check, hence the null
                // test; only the handlers are detached here.
                if (_physicalDeviceWatcher != null)
                {
                    _physicalDeviceWatcher.DeviceAdded -= OnPrinterAdded;
                    _physicalDeviceWatcher.DeviceUpdated -= OnPrinterUpdated;
                }
                // Setting the event ends the loop at its next check, and a flag file already being
                // processed finishes first.
                _shutdownRequested.Set();
                _loggingUtil?.LogFlow1("XML Config Service shutdown requested");
            }
            catch (Exception e)
            {
                Logging.LogErr("ShutdownXmlConfigService: " + e.Message);
            }
        }

        private Task OnPrinterAdded(DeviceInformation printer)
        {
            AppendToPrinterAddOrUpdateFlagFile(printer.Id);
            return Task.CompletedTask;
        }

        private Task OnPrinterUpdated(DeviceInformationUpdate printer)
        {
            AppendToPrinterAddOrUpdateFlagFile(printer.Id);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Each event appends the id and a separator, so repeated events for one printer produce
        /// repeated ids; File.AppendAllText creates the flag file again if a move has just taken it
        /// away.
        /// </summary>
        private void AppendToPrinterAddOrUpdateFlagFile(string deviceInformationId)
        {
            StorageFolder triggersFolder = XmlConfigCommonUtilities.OpenOrCreateXmlConfigTriggersFolderAsync().GetAwaiter().GetResult();
            using (new XmlConfigOwnedLock(_printerAddOrUpdateSemaphore, _loggingUtil))
            {
                _loggingUtil.Log1($"Printer added or updated: {deviceInformationId}");
                File.AppendAllText(Path.Combine(triggersFolder.Path, XmlConfigCommonUtilities.XML_CONFIG_PRINTER_ADD_OR_UPDATE_FLAG_FILE_NAME),
                    deviceInformationId + XmlConfigCommonUtilities.XML_CONFIG_DEVICE_INFORMATION_ID_FILE_SEPARATOR_CHAR);
            }
        }

        /// <summary>
        /// Moves the flag file into the processing folder, configures the printers it covers, and
        /// deletes it.
        /// </summary>
        private async Task ProcessFlagFileAsync(StorageFile flagFile, StorageFolder processingFolder)
        {
            string flagName = flagFile.Name;
            try
            {
                // The move holds the same semaphore as the appends, so an id goes either into the
                // file being moved or into a fresh one that a later pass picks up; ReplaceExisting
                // overwrites a file of the same name left in the processing folder.
                using (new XmlConfigOwnedLock(_printerAddOrUpdateSemaphore, _loggingUtil))
                {
                    await flagFile.MoveAsync(processingFolder, flagName, NameCollisionOption.ReplaceExisting);
                }
                _loggingUtil.LogFlow1($"Processing flag file {flagName}");

                List<DeviceInformation> printers;
                if (flagName == XmlConfigCommonUtilities.XML_CONFIG_PRINTER_ADD_OR_UPDATE_FLAG_FILE_NAME)
                {
                    printers = new List<DeviceInformation>();
                    // Ids are read from the moved file; a null result becomes an empty array, and
                    // an id that no longer resolves is logged and skipped without ending the whole
                    // file.
                    foreach (string id in await XmlConfigCommonUtilities.ReadDeviceInformationIdsFromFile(flagFile, _loggingUtil) ?? new string[0])
                    {
                        try
                        {
                            printers.Add(await DeviceInformation.CreateFromIdAsync(id));
                        }
                        catch (Exception e)
                        {
                            _loggingUtil.LogErr($"Printer {id} is gone: {e.Message}");
                        }
                    }
                }
                else if (flagName == XmlConfigCommonUtilities.XML_CONFIG_SERVICE_START_FLAG_FILE_NAME || flagName == XmlConfigCommonUtilities.XML_CONFIG_PERIODIC_REFRESH_FLAG_FILE_NAME)
                {
                    printers = await DeviceEnumerationUtilities.EnumerateAssociatedPrintersAsync();
                }
                else
                {
                    // An unknown flag name yields no printers but still reaches the delete below.
                    _loggingUtil.LogErr($"Unknown flag file {flagName} ignored");
                    printers = new List<DeviceInformation>();
                }

                foreach (DeviceInformation printer in printers)
                {
                    await RecordQueueConfigurationForPrinterAsync(printer);
                }
                // The delete runs only after every printer has been recorded; an earlier exception
                // jumps to the catch instead.
                await flagFile.DeleteAsync(StorageDeleteOption.PermanentDelete);
                _loggingUtil.LogFlow1($"Processed flag file {flagName} for {printers.Count} printer(s)");
            }
            catch (Exception e)
            {
                _loggingUtil.Unreachable($"Exception, {e.Message}, processing flag file {flagName}");
            }
        }

        private async Task RecordQueueConfigurationForPrinterAsync(DeviceInformation printer)
        {
            StorageFolder statusTrackingFolder = await XmlConfigCommonUtilities.OpenOrCreateXmlConfigStatusTrackingFolderForPrinterAsync(printer, _loggingUtil);
            StorageFolder dataFolder = await XmlConfigCommonUtilities.OpenOrCreateXmlConfigDataFolderAsync();
            string queueConfigurationPath = Path.Combine(dataFolder.Path, XmlConfigCommonUtilities.XML_CONFIG_QUEUE_CONFIGURATION_XML);
            // The configuration is read again for each printer, and a missing file counts as empty
            // text.
            string queueConfiguration = File.Exists(queueConfigurationPath) ? File.ReadAllText(queueConfigurationPath) : "";
            string hash = PersistentHash.ComputePersistentHashStringForString(queueConfiguration);

            // The record is overwritten each time: the first line is the hash and the second is
            // the local time in round-trip format, which shows which configuration text this
            // printer was last processed against.
            File.WriteAllText(Path.Combine(statusTrackingFolder.Path, XML_CONFIG_STATUS_RECORD_FILE_NAME), $"{hash}\n{DateTime.Now:o}\n");
            _loggingUtil.Log1($"Printer '{printer.Name}' processed against {XmlConfigCommonUtilities.XML_CONFIG_QUEUE_CONFIGURATION_XML} {hash}");
        }
    }
}
