/*
 * A set of app service handlers. Each handler takes a request and a FunctionDescription, does one
 * piece of desktop-side work, writes named return values onto the same FunctionDescription and
 * returns it. Most of them also read their inputs as named arguments from that object. The work
 * includes calls into a native helper DLL, PDF passthrough printing to IPP devices, retrieving
 * print tickets and capabilities through System.Printing, registry reads, on-disk print ticket
 * caches, telemetry lookups and configuration XML parsing. Each native call loads the DLL inside a
 * using block for that call alone and resolves the export by name. The class holds only constants
 * and delegate types, so the handlers share no mutable state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.IO;
using System.Xml.Linq;

using Windows.Storage;
using Windows.Storage.Streams;
using Windows.Security.Cryptography;
using Obrefen.Printers.Extensions.StoreApp.Utility.AppService;
using Microsoft.Win32;


using Windows.Devices.Printers;
using Obrefen.Printers.Extensions.StoreApp.Utility;
using VoyagerDesktopUtilities.TelemetryUtility;

using System.Collections; // For IDictionaryEnumerator
using System.Diagnostics;
using System.Management; // For ManagementObject and ManagementObjectSearcher
using System.DirectoryServices; // For DirectoryEntry
using Windows.Foundation;

using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Printing;

using VoyagerDesktopUtilities.PrintTicketUtilities;
using Microsoft.Samples.Printing.PrinterExtension; // For UnmanagedLibrary class

namespace Obrefen.Printers.Extensions.Common.Utility
{
    internal static class AppServiceMethods
    {
        /// <summary>
        /// Names for status and exception-detail entries. Within this class, valStatusSucceeded is
        /// used as a return value name by the two TryToForce handlers, not as a value.
        /// </summary>
        internal const string keyStatus = "Status";
        internal const string valStatusSucceeded = "Succeeded";
        internal const string valStatusFailed = "Failed";
        internal const string keyExceptionMessage = "ExceptionMessage";
        internal const string keyExceptionType = "ExceptionType";
        internal const string keyExceptionHResult = "ExceptionHResult";
        internal const string keyExceptionSource = "ExceptionSource";
        internal const string keyExceptionTargetSite = "ExceptionTargetSite";
        internal const string keyExceptionStackTrace = "ExceptionStackTrace";
        internal const string keyInnerExceptionMessage = "InnerExceptionMessage";
        internal const string keyInnerExceptionType = "InnerExceptionType";
        internal const string keyInnerExceptionHResult = "InnerExceptionHResult";
        internal const string keyInnerExceptionSource = "InnerExceptionSource";
        internal const string keyInnerExceptionTargetSite = "InnerExceptionTargetSite";
        internal const string keyInnerExceptionStackTrace = "InnerExceptionStackTrace";

        #region Common Core AppService methods for calling native code functionality

        /// <summary>
        /// Its only effect is to construct and dispose an UnmanagedLibrary for the helper DLL. func
        /// comes back unchanged, so the only outcome a caller can observe is whether that
        /// construction or disposal throws.
        /// </summary>
        public static FunctionDescription TestLoadingOfPrintHelperUtilitiesDll(AppServiceRequest request, FunctionDescription func)
        {
            // Here's how we can reference the C++ code and be able to access its unmanaged functions
            using (UnmanagedLibrary printHelperUtilitiesDll = new UnmanagedLibrary(BuildTimeData.sPrintHelperUtilitiesDll, true))
            {
            }

            // Nothing is added to func, so a caller that expects a return value here gets none.
            return func;
        }

        // For submitting a print-ready file
        public static FunctionDescription SubmitDirectPrintJob(AppServiceRequest request, FunctionDescription func)
        {
            // The argument names must match exactly. Only the file name part of PrintJobFilePath
            // is used as the job name; the full path is used to open the file.
            string printerName = func.GetArgumentValueByName("PrinterName");
            string printTicketXml = func.GetArgumentValueByName("PrintTicketXml");
            string jobFilePath = func.GetArgumentValueByName("PrintJobFilePath");

            // Any exception from opening the file, finding the device, starting the job or copying
            // data is swallowed by the catch below. It is reported only as Success=false, and the
            // exception's details are not returned.
            try
            {
                // Create file stream for job file
                using (FileStream jobFileStream = File.OpenRead(jobFilePath))
                {
                    // Get print device by printer name
                    IppPrintDevice printDevice = IppPrintDevice.FromPrinterName(printerName);

                    // Get a PdlPassthroughProvider from the IppPrintDevice. This will be used to start print jobs with PDFs to the device
                    PdlPassthroughProvider pdlPassThroughProvider = printDevice.GetPdlPassthroughProvider();

                    // When the device offers no passthrough provider, no job is started and
                    // nothing throws. Success then becomes false through the null check below,
                    // after the job file was opened and closed without being read.
                    if (pdlPassThroughProvider != null)
                    {
                        // Orientation and page size are both taken from the driver, not derived
                        // from the PDF's own pages.
                        PageConfigurationSettings pageConfigSettings = new PageConfigurationSettings
                        {
                            OrientationSource = PageConfigurationSource.Driver,
                            SizeSource = PageConfigurationSource.Driver
                        };

                        // Create an InMemoryRandomAccessStream and write the print ticket XML to it
                        // NOTE: The job is always submitted with data type "application/pdf", since some printers accept PDF only and
                        // can't accept a mix of formats or a different one, such as PWG, in the same job.
                        InMemoryRandomAccessStream printTicketRandomAccessStream = new InMemoryRandomAccessStream();
                        // The ticket is encoded as ASCII, so any non-ASCII character in the XML
                        // becomes '?' before it reaches the device. The CryptographicBuffer round
                        // trip yields those same bytes as an array.
                        var buffer = CryptographicBuffer.CreateFromByteArray(Encoding.ASCII.GetBytes(printTicketXml));
                        var bytes = buffer.ToArray();
                        // The ticket bytes go through a .NET write stream that wraps the WinRT
                        // stream, so they reach the InMemoryRandomAccessStream only after the
                        // Flush below.
                        Stream printTicketWriteStream = printTicketRandomAccessStream.AsStreamForWrite();
                        printTicketWriteStream.Write(bytes, 0, bytes.Length);
                        printTicketWriteStream.Flush(); // The write stream is buffered
                        // The stream is rewound so that StartPrintJobWithPrintTicket reads the
                        // ticket from its first byte. Without the Flush and this Seek, the
                        // provider would see an empty or truncated ticket.
                        printTicketRandomAccessStream.Seek(0);

                        // Start the print job
                        PdlPassthroughTarget target = pdlPassThroughProvider.StartPrintJobWithPrintTicket(
                            Path.GetFileName(jobFilePath),
                            "application/pdf",
                            printTicketRandomAccessStream,
                            pageConfigSettings
                            );

                        // Stream copy print job to device
                        RandomAccessStream.CopyAsync(jobFileStream.AsInputStream(), target.GetOutputStream()).
                            AsTask().GetAwaiter().GetResult();

                        // Commit changes on the target and specify that no more data is incoming
                        target.Submit();
                    }

                    // Reached only when nothing threw. True means the job was copied and
                    // submitted; false means the device had no passthrough provider.
                    func.AddReturnValueByNameIfNotNull("Success", pdlPassThroughProvider != null);
                }
            }
            catch
            {
                // A failure at any step, including after the job was started on the device,
                // collapses to this single false value.
                func.AddReturnValueByNameIfNotNull("Success", false);
            }

            return func;
        }

        /// <summary>
        /// Calls the native EnumerateFormsDatabase export, which returns the form count and passes
        /// the XML and its length in characters back through out parameters. If the export can't be
        /// resolved, NumForms is 0 and FormDataXml is an empty string, the same shape as a result
        /// with no forms. sizeInCharsOut is received but not returned to the caller.
        /// </summary>
        public static FunctionDescription EnumerateFormsDatabase(AppServiceRequest request, FunctionDescription func)
        {
            string printerName = func.GetArgumentValueByName("PrinterName");
            bool includeBuiltInForms = func.GetArgumentValueByName("IncludeBuiltInForms");
            bool includePrinterForms = func.GetArgumentValueByName("IncludePrinterForms");

            int numForms = 0;
            string formDataXml = "";
            uint sizeInCharsOut = 0;

            // The library is loaded for this call and released when the using block ends. The
            // delegate obtained from it must be called only inside the block.
            using (UnmanagedLibrary printHelperUtilitiesDll = new UnmanagedLibrary(BuildTimeData.sPrintHelperUtilitiesDll, true))
            {
                var enumerateFormsDatabase = printHelperUtilitiesDll.GetUnmanagedFunction<EnumerateFormsDatabaseDelegate>("EnumerateFormsDatabase");
                if (enumerateFormsDatabase != null)
                {
                    // The out string is marshaled as LPWStr. The interop marshaler copies it into
                    // a managed string and releases the native buffer with CoTaskMemFree, so the
                    // export has to allocate it that way.
                    numForms = enumerateFormsDatabase(printerName, includeBuiltInForms, includePrinterForms, out formDataXml, out sizeInCharsOut);
                }
            }

            func.AddReturnValueByNameIfNotNull("FormDataXml", formDataXml);
            func.AddReturnValueByNameIfNotNull("NumForms", numForms);

            return func;
        }

        /// <summary>
        /// Asks the native export for a queue's IP address or host name, its port monitor type and
        /// its SNMP read community name. IgnoreManualOverrides is passed straight through as the
        /// final bool.
        /// </summary>
        public static FunctionDescription GetIpOrHostnameUsingDesktopAppStandardMethod(AppServiceRequest request, FunctionDescription func)
        {
            string printQueueName = func.GetArgumentValueByName("PrintQueueName");
            bool ignoreManualOverrides = func.GetArgumentValueByName("IgnoreManualOverrides");

            // A capacity of 256 matches the cch256 buffer the native side fills. The marshaler
            // sizes the native buffer from the builder's capacity, so a smaller capacity would
            // give the export less room than it expects.
            StringBuilder szIpOrHostName_cch256_Out = new StringBuilder(256);
            // -1 is returned as the port monitor type when the export is missing or does not set
            // the out value.
            int portMonitorTypeValue = -1;
            StringBuilder szSnmpReadCommunityName_cch256_out = new StringBuilder(256);

            // The native status is passed back uninterpreted. 0 is also what the caller receives
            // when the export can't be resolved.
            int statusReturnEnumValue = 0;
            using (UnmanagedLibrary printHelperUtilitiesDll = new UnmanagedLibrary(BuildTimeData.sPrintHelperUtilitiesDll, true))
            {
                var getPrinterIpOrHostNameAndSnmpReadCommunityNameStandardMethod = printHelperUtilitiesDll.GetUnmanagedFunction<GetPrinterIpOrHostNameAndSnmpReadCommunityNameStandardMethodDelegate>(
                    "GetPrinterIpOrHostNameAndSnmpReadCommunityNameStandardMethod");
                if (getPrinterIpOrHostNameAndSnmpReadCommunityNameStandardMethod != null)
                {
                    statusReturnEnumValue = getPrinterIpOrHostNameAndSnmpReadCommunityNameStandardMethod(printQueueName,
                        szIpOrHostName_cch256_Out,
                        out portMonitorTypeValue,
                        szSnmpReadCommunityName_cch256_out,
                        ignoreManualOverrides
                        );
                }
            }

            // The status is an int from the native enum, and the caller must map it to its own
            // enum.
            func.AddReturnValueByNameIfNotNull("StatusReturnEnumValue", statusReturnEnumValue);
            // ToString returns only the characters written before the native terminator, so an
            // untouched buffer gives an empty string.
            func.AddReturnValueByNameIfNotNull("IpOrHostName", szIpOrHostName_cch256_Out.ToString());
            func.AddReturnValueByNameIfNotNull("PortMonitorTypeEnumValue", portMonitorTypeValue);
            func.AddReturnValueByNameIfNotNull("SnmpReadCommunityName", szSnmpReadCommunityName_cch256_out.ToString());

            return func;
        }

        /// <summary>
        /// Builds a full key path and reads one value through Registry.GetValue, which takes a path
        /// starting with a hive name such as HKEY_CURRENT_USER. Registry.GetValue returns null when
        /// the key doesn't exist, returns DefaultValue when only the value is missing, and throws
        /// for an unknown hive name.
        /// </summary>
        public static FunctionDescription ReadRegistryValue(AppServiceRequest request, FunctionDescription func)
        {
            string rootName = func.GetArgumentValueByName("RootName");
            string subkeyName = func.GetArgumentValueByName("SubkeyName");
            string valueName = func.GetArgumentValueByName("ValueName");
            object defaultValue = func.GetArgumentValueByName("DefaultValue");

            string regKeyFullPath = rootName;
            // Joins the two parts with exactly one backslash. For example, HKEY_CURRENT_USER with
            // Software\X and HKEY_CURRENT_USER with \Software\X both give
            // HKEY_CURRENT_USER\Software\X. A null SubkeyName throws here, before any registry
            // access.
            if (subkeyName.StartsWith("\\"))
            {
                regKeyFullPath += subkeyName;
            }
            else
            {
                regKeyFullPath += "\\" + subkeyName;
            }

            // The result may be null, a string, an int, a byte array or a string array, depending
            // on the value's registry kind.
            object currentValue = Microsoft.Win32.Registry.GetValue(regKeyFullPath, valueName, defaultValue);
            
            func.AddReturnValueByNameIfNotNull("CurrentValue", currentValue);

            return func;
        }

        /// <summary>
        /// Returns only the REG_SZ values of one key, as name=value pairs joined by '|'. For
        /// example, A="1" (REG_SZ), B=2 (DWORD) and C="x" (REG_SZ) give "A=1|C=x". Names and data
        /// that contain '|' or '=' are not escaped. A missing subkey gives an empty string, not an
        /// error.
        /// </summary>
        public static FunctionDescription EnumerateRegistryValueStrings(AppServiceRequest request, FunctionDescription func)
        {
            string rootName = func.GetArgumentValueByName("RootName");
            string subkeyName = func.GetArgumentValueByName("SubkeyName");

            StringBuilder valueNameValueSeparatedByPipes = new StringBuilder();

            // Get the appropriate registry hive based on the input root name
            RegistryHive registryHive = RegistryHive.LocalMachine;
            // Only the five full hive names are accepted. Short forms such as HKLM fall to the
            // default case and throw ArgumentException, which nothing in this handler catches, so
            // it reaches the caller.
            switch (rootName)
            {
                case "HKEY_LOCAL_MACHINE":
                    registryHive = RegistryHive.LocalMachine;
                    break;
                case "HKEY_CURRENT_USER":
                    registryHive = RegistryHive.CurrentUser;
                    break;
                case "HKEY_USERS":
                    registryHive = RegistryHive.Users;
                    break;
                case "HKEY_CLASSES_ROOT":
                    registryHive = RegistryHive.ClassesRoot;
                    break;
                case "HKEY_CURRENT_CONFIG":
                    registryHive = RegistryHive.CurrentConfig;
                    break;
                default:
                    throw new ArgumentException($"Invalid root registry key name, '{rootName}'. Expected something like 'HKEY_LOCAL_MACHINE'.");
            }

            // Open the registry key using the specified root and subkey
            using (RegistryKey rootKey = RegistryKey.OpenBaseKey(registryHive, RegistryView.Default))
            using (RegistryKey subkey = rootKey.OpenSubKey(subkeyName))
            {
                // OpenSubKey returns null for a key that doesn't exist, and the builder then stays
                // empty.
                if (subkey != null)
                {
                    // Enumerate all values within the registry key
                    string[] valueNames = subkey.GetValueNames();
                    // Pairs appear in the order that GetValueNames returns them.
                    foreach (string valueName in valueNames)
                    {
                        // Get the value type
                        RegistryValueKind valueType = subkey.GetValueKind(valueName);

                        // Check if the value type is REG_SZ
                        if (valueType == RegistryValueKind.String)
                        {
                            // The separator is added only before the second and later pairs, so
                            // the text has no leading or trailing '|'. Only
                            // RegistryValueKind.String passes the check above, so REG_EXPAND_SZ
                            // and REG_MULTI_SZ values are left out.
                            if (valueNameValueSeparatedByPipes.Length > 0)
                            {
                                valueNameValueSeparatedByPipes.Append("|");
                            }

                            // GetValue returns a string for a REG_SZ value, and that string is
                            // placed after the '='.
                            valueNameValueSeparatedByPipes.Append(string.Format("{0}={1}", valueName, subkey.GetValue(valueName)));
                        }
                    }
                }
            }

            func.AddReturnValueByNameIfNotNull("Values", valueNameValueSeparatedByPipes.ToString());

            return func;
        }

        /// <summary>
        /// Fetches three documents for QueueName from one SystemPrintingPrintTicket while the
        /// caller waits: the user default ticket, the printer default ticket and the print
        /// capabilities. If the helper returns null, all three return values stay null. Each
        /// document is reloaded through XDocument, so the caller gets re-serialized XML, not the
        /// raw stream bytes.
        /// </summary>
        public static FunctionDescription GetDefaultPrintTicketsAndPrintCapabilities(AppServiceRequest request, FunctionDescription func)
        {
            string printerName = func.GetArgumentValueByName("QueueName");

            BrabeVik.PrintHelper.Logging.Log1("PrintHelper calling SystemPrintingPrintTicket.GetUserDefaultSystemPrintingPrintTicketForQueueAsUser()");
            // The call runs synchronously, so a slow print system delays this handler's reply for
            // the full time the call takes.
            SystemPrintingPrintTicket sysPrintTicket = SystemPrintingPrintTicket.GetUserDefaultSystemPrintingPrintTicketForQueueAsUser(printerName, false);
            BrabeVik.PrintHelper.Logging.Log1("PrintHelper got SystemPrintingPrintTicket results");

            string userDefaultPrintTicket = null;
            if (sysPrintTicket != null)
            {
                var stream = sysPrintTicket.GetUserDefaultPrintTicketAsXmlStream();
                // The stream's contents are copied into an array, and XDocument loads them from a
                // new MemoryStream that starts at position 0.
                byte[] arr = stream.ToArray();

                using (MemoryStream memStream = new MemoryStream(arr))
                {
                    var xmlDoc = XDocument.Load(memStream);
                    // XDocument.ToString omits the XML declaration and indents the output, so the
                    // returned text starts at the root element.
                    userDefaultPrintTicket = xmlDoc.ToString();
                }
            }

            string printerDefaultPrintTicket = null;
            if (sysPrintTicket != null)
            {
                // The same object serves all three reads, so each one must happen before the
                // Dispose below.
                var stream = sysPrintTicket.GetPrinterDefaultPrintTicketAsXmlStream();
                byte[] arr = stream.ToArray();

                using (MemoryStream memStream = new MemoryStream(arr))
                {
                    var xmlDoc = XDocument.Load(memStream);
                    printerDefaultPrintTicket = xmlDoc.ToString();
                }
            }

            string printCapabilitiesOutput = null;
            if (sysPrintTicket != null)
            {
                // The capabilities document is parsed the same way. Malformed XML throws out of
                // the handler, and none of the three values is returned.
                var stream = sysPrintTicket.GetPrintCapabilitiesXmlStream();
                byte[] arr = stream.ToArray();

                using (MemoryStream memStream = new MemoryStream(arr))
                {
                    var xmlDoc = XDocument.Load(memStream);
                    printCapabilitiesOutput = xmlDoc.ToString();
                }
            }

            // Disposed only after all three documents have been read from it.
            if (sysPrintTicket != null)
            {
                sysPrintTicket.Dispose();
            }

            BrabeVik.PrintHelper.Logging.LogFlow1("PrintHelper got user default PT, admin default PT, and PC XML results");

            // These three return names are the contract with the caller and must match what it
            // looks up.
            func.AddReturnValueByNameIfNotNull("UserDefaultPrintTicketXml", userDefaultPrintTicket);
            func.AddReturnValueByNameIfNotNull("PrinterDefaultPrintTicketXml", printerDefaultPrintTicket);
            func.AddReturnValueByNameIfNotNull("PrintCapabilitiesXml", printCapabilitiesOutput);

            BrabeVik.PrintHelper.Logging.LogFlow1("PrintHelper returning from GetBothDefaultPrintTicketsAndPrintCapabilities()");

            return func;
        }

        /// <summary>
        /// Starts a Task.Run that fetches the same three documents as
        /// GetDefaultPrintTicketsAndPrintCapabilities and stores them in two on-disk caches, then
        /// returns at once. The task is never awaited or observed, so an exception inside it, from
        /// XML parsing or from a cache write, never reaches the caller. Here the user ticket comes
        /// from GetPrintTicketXmlStream.
        /// </summary>
        public static FunctionDescription UpdateDefaultPrintTicketAndPrintCapabilitiesInBackground(AppServiceRequest request, FunctionDescription func)
        {
            string queueName = func.GetArgumentValueByName("QueueName");
            string realPrinterName = func.GetArgumentValueByName("RealPrinterName");
            string fileNameFromPrinterName = func.GetArgumentValueByName("FileNameFromPrinterName");

            DateTime timestampLastPdcCacheUpdate = DateTime.Now;
            // Parsed with the current culture. On failure TryParse sets its out value to
            // DateTime.MinValue, so the value has to be set again to the current local time.
            if (!DateTime.TryParse(func.GetArgumentValueByName("TimestampLastPdcCacheUpdate"), out timestampLastPdcCacheUpdate))
            {
                timestampLastPdcCacheUpdate = DateTime.Now;
            }

            // Set up a task to run in the background and update the default PrintTicket and print capabilities XMLs.
            // We're going to let this run by itself. Retrieving the default PrintTicket+Caps can take a long time, which we do not want to have
            // block the caller.
            Task taskUsedRetrieveAndCacheDefaultPrintTicketAndCapabilities = Task.Run(() =>
            {
                // Runs on a thread-pool thread, after this handler may already have returned, and
                // uses the queue name captured from the arguments.
                SystemPrintingPrintTicket sysPrintTicket = SystemPrintingPrintTicket.GetUserDefaultSystemPrintingPrintTicketForQueueAsUser(queueName, false);

                // We want to capture and cache the XML for:
                //  1) User's default PrintTicket - This has the user's default print settings
                //  2) Printer's default PrintTicket
                //  3) Print capabilities - This is the mechanism by which we determine which print settings are valid for this device and this user
                string userDefaultPrintTicket = null;
                if (sysPrintTicket != null)
                {
                    var stream = sysPrintTicket.GetPrintTicketXmlStream();
                    byte[] arr = stream.ToArray();

                    using (MemoryStream memStream = new MemoryStream(arr))
                    {
                        var xmlDoc = XDocument.Load(memStream);
                        userDefaultPrintTicket = xmlDoc.ToString();
                    }
                }

                string printerDefaultPrintTicket = null;
                if (sysPrintTicket != null)
                {
                    var stream = sysPrintTicket.GetPrinterDefaultPrintTicketAsXmlStream();
                    byte[] arr = stream.ToArray();

                    using (MemoryStream memStream = new MemoryStream(arr))
                    {
                        var xmlDoc = XDocument.Load(memStream);
                        printerDefaultPrintTicket = xmlDoc.ToString();
                    }
                }

                string printCapabilitiesOutput = null;
                if (sysPrintTicket != null)
                {
                    var stream = sysPrintTicket.GetPrintCapabilitiesXmlStream();
                    byte[] arr = stream.ToArray();

                    using (MemoryStream memStream = new MemoryStream(arr))
                    {
                        var xmlDoc = XDocument.Load(memStream);
                        printCapabilitiesOutput = xmlDoc.ToString();
                    }
                }

                if (sysPrintTicket != null)
                {
                    sysPrintTicket.Dispose();
                }

                // The main cache is written only when all three documents are non-empty. The order
                // matters: ReadFromDisk loads the existing files, PurgeStaleCacheEntries trims
                // them in memory, and UpdateCacheOnDisk writes them back with the new entry.
                // Reversing the purge and the read would let stale entries survive.
                if (!string.IsNullOrEmpty(userDefaultPrintTicket) && !string.IsNullOrEmpty(printerDefaultPrintTicket) && !string.IsNullOrEmpty(printCapabilitiesOutput))
                {
                    // The same timestamp goes to the constructor and to UpdateCacheOnDisk, so the
                    // new entry is stamped with the caller's last cache update time.
                    var cache = new DefaultPrintTicketAndCapabilitiesCache(realPrinterName, fileNameFromPrinterName, timestampLastPdcCacheUpdate);

                    // Read in and check all the cache files already on disk
                    cache.ReadFromDisk(true, false);

                    // Remove duplicates and too-old entries. At this point we've already read in anything already on disk, so all that remains is to apply current removals to that collection in memory,
                    // which will get written back to disk in the next step
                    cache.PurgeStaleCacheEntries();

                    cache.UpdateCacheOnDisk(timestampLastPdcCacheUpdate, userDefaultPrintTicket, printerDefaultPrintTicket, printCapabilitiesOutput);
                }

                // The original-defaults cache needs only the user ticket and the capabilities. The
                // printer default ticket is optional and is used only as the fallback further
                // down.
                if (!string.IsNullOrEmpty(userDefaultPrintTicket) && !string.IsNullOrEmpty(printCapabilitiesOutput))
                {
                    // The cache is keyed by the queue name, not by RealPrinterName.
                    OriginalUserDefaultPrintTicketCache orig = OriginalUserDefaultPrintTicketCache.ConstructFromQueueName(queueName);

                    // Establish the Original User Defaults cache if it doesn't already exist
                    if (!orig.DoesCachedOriginalUserDefaultPrintTicketXmlExist())
                    {
                        BrabeVik.PrintHelper.Logging.Log2("Just retrieved User Defaults. Original User Default PrintTicket cache doesn't exist, yet, for '" + queueName + "'");

                        // Wraps the user ticket together with the capabilities so that the
                        // ticket's complete-document-settings value can be inspected below.
                        XmlOnlyPrintTicket userDefaultsXmlPt = new XmlOnlyPrintTicket(userDefaultPrintTicket, printCapabilitiesOutput, AbstractPrintTicketForUseWithAppAndDriverType.E_PT_USE_WITH_IPP_OR_UNIVERSAL_PRINT_CLASS_DRIVERS,
                            false, null);

                        // Only if the current User Default PrintTicket is the server's PrintTicket should we use it to establish the Original User Defaults cache. If it were already written by the PSA
                        // for the current user, that would not be our preferred original value!
                        if (string.IsNullOrEmpty(userDefaultsXmlPt.GetCurrentValueBase64EncodedCompleteDocSettings()))
                        {
                            BrabeVik.PrintHelper.Logging.Log2("The current User Default PrintTicket has never been written by the PSA, so use it to establish the Original User Default PrintTicket cache for '" + queueName + "'");

                            BrabeVik.PrintHelper.Logging.Log3("Writing current User Defaults PrintTicket to cache: " + userDefaultsXmlPt.GetPrintTicketAsXmlString(false));

                            // The cache gets the pretty-printed form, while the Log3 line above
                            // logs the same ticket unformatted.
                            orig.UpdateCacheOnDisk(userDefaultsXmlPt.GetPrintTicketAsXmlString(prettyPrintedXml: true));
                        }
                        else
                        {
                            BrabeVik.PrintHelper.Logging.Log2("The current User Default PrintTicket has already been written by the PSA, so we won't use it to establish the Original User Default PrintTicket cache for '" + queueName + "'");

                            // If the printer default ticket is also empty, nothing is written and
                            // the cache stays absent, so a later run will try to establish it
                            // again.
                            if (!string.IsNullOrEmpty(printerDefaultPrintTicket))
                            {
                                BrabeVik.PrintHelper.Logging.Log2("Use the Printer Default PrintTicket to establish the Original User Default PrintTicket cache for '" + queueName + "'");

                                BrabeVik.PrintHelper.Logging.Log3("Writing Printer Default PrintTicket to cache: " + printerDefaultPrintTicket);

                                // The printer default XML is stored as XDocument re-serialized it,
                                // without going through XmlOnlyPrintTicket.
                                orig.UpdateCacheOnDisk(printerDefaultPrintTicket);
                            }
                        }
                    }
                    else
                    {
                        // Once the cache exists it is never overwritten here, whatever the newly
                        // fetched defaults contain.
                        BrabeVik.PrintHelper.Logging.Log2("Just retrieved User Defaults. The Original User Default PrintTicket cache already exists for '" + queueName + "', so no need to try to establish it");
                    }
                }
                else
                {
                    // Logs which of the two required documents was empty, so a missing cache can
                    // be traced to its cause.
                    BrabeVik.PrintHelper.Logging.Log2("Ignoring the cache for the Original User Default PrintTicket. Just tried to retrieve default PrintTickets for '" + queueName + "'. " +
                        "PT XML is " + (!string.IsNullOrEmpty(userDefaultPrintTicket) ? "OK" : "missing") + " and " +
                        "Capabilities XML is " + (!string.IsNullOrEmpty(printCapabilitiesOutput) ? "OK" : "missing"));
                }
            });

            func.AddReturnValueByNameIfNotNull("Started", true); // Only reports that the background task was started, not that the values got cached
            return func;
        }

        // DEPRECATED: Do not call this method
        public static FunctionDescription TryToForceOnSessionPrintTicketValidationRequestedToRun(AppServiceRequest request, FunctionDescription func)
        {
            // The arguments are read by these exact names.
            string printQueueName = func.GetArgumentValueByName("QueueName");
            // The value is multiplied by 1000 for Task.Delay. 0 stops waiting almost at once, -1
            // waits without limit, and other negative values make Task.Delay throw, which the
            // outer catch turns into false. Values above 2147483 overflow int when multiplied.
            int secondsToWait = func.GetArgumentValueByName("TimeoutInSec"); // How much time will we allow to attempt to force the OS to refresh the PrintTicket cache
            bool neverAskUserInEvents = func.GetArgumentValueByName("NeverQuery");

            // Stays false unless the background task finishes in time and reports success.
            bool succeeded = false; // Assume failure

            try
            {
                // The background task signals its outcome through tcs, so the outcome can be raced
                // against the timeout. The task is never cancelled, so after a timeout it keeps
                // running and may still change the queue's ticket.
                TaskCompletionSource<bool> tcs = new TaskCompletionSource<bool>();

                // Setting a special CopyCount value on the default PrintTicket and merging it causes the OS print system to re-validate the print settings.
                //
                // Note that this really does invalidate what we want to do, because the purpose of this was to give us a print ticket with *valid values specific to the current printer and current user*,
                // AND this is why for now we don't call this method anymore.
                Task t = Task.Run(() =>
                {
                    try
                    {
                        // Get a print server for the print queue
                        var printServer = new PrintServer();

                        // Instantiate the print queue object
                        var queue = new PrintQueue(printServer, printQueueName);

                        if (!queue.IsOffline) // Don't do this if the printer is offline
                        {
                            // Anything that has taken more than 30 seconds on this call should just give up, because we don't want to stall waiting on this thread.

                            DateTime dstTimeBeforeQuery = DateTime.Now;

                            // Make a call to DefaultPrintTicket
                            PrintTicket ticket = queue.DefaultPrintTicket;

                            // Whole seconds of local wall-clock time. The cast truncates, so 30.9
                            // seconds counts as 30 and still passes the check.
                            int elapsedTimeSecAfterQuery = (int)(DateTime.Now - dstTimeBeforeQuery).TotalSeconds;

                            // This fixed 30-second limit is separate from TimeoutInSec. A default
                            // ticket that took longer to fetch is not modified or merged.
                            if (elapsedTimeSecAfterQuery <= 30)
                            {
                                // Directly manipulate the default print ticket
                                ticket.CopyCount = neverAskUserInEvents ? 964 : 963;

                                // Merge the modified default print ticket so the print system re-validates it
                                queue.MergeAndValidatePrintTicket(ticket, null);

                                // Success means only that MergeAndValidatePrintTicket returned
                                // without throwing. The validated ticket it returns is not kept.
                                succeeded = true;
                            }
                            else
                            {
                                // Doesn't count if we do it after a stall of 30 seconds
                                succeeded = false;
                            }
                        }
                    }
                    catch (Exception)
                    {
                        // An exception from opening the server or queue, reading the ticket or
                        // merging it ends here as false, and tcs is still completed below.
                        succeeded = false;
                    }

                    tcs.SetResult(succeeded); // Stop waiting when it finishes. Then we'll examine the success value in the if-statement
                                              // after WhenAny() to decide if we should indicate success or failure
                    return succeeded;
                });

                // WhenAny finishes with whichever task completes first, so comparing its result
                // with tcs.Task tells a timeout from a finish. ConfigureAwait(false) lets the
                // blocking GetResult avoid resuming on a captured context.
                if (Task.WhenAny(tcs.Task, Task.Delay(secondsToWait * 1000)).ConfigureAwait(continueOnCapturedContext: false).GetAwaiter().GetResult() != tcs.Task) // If timed out...
                {
                    // Doesn't count if we have to say forget about waiting and just go ahead
                    succeeded = false;
                }
                else
                {
                    // Success if it returned true, failure if it returned False
                    succeeded = tcs.Task.Result;
                }

            }
            catch (Exception e)
            {
                // Reached, for example, when Task.Delay rejects a negative timeout other than -1.
                succeeded = false;
                ObrefenDebug.Unreachable("TryToForceOnSessionPrintTicketValidationRequestedToRun() failed in outer try-catch: " + e.Message + ".");
            }

            // Returned under the name held in valStatusSucceeded, with the bool as the value.
            func.AddReturnValueByNameIfNotNull(valStatusSucceeded, succeeded);

            return func;
        }

        /// <summary>
        /// Opens QueueName on the local print server and queries its capabilities. The capabilities
        /// are discarded, so Succeeded=true means only that no exception was thrown.
        /// </summary>
        public static FunctionDescription TryToForceOnSessionPDCChangedToRun(AppServiceRequest request, FunctionDescription func)
        {
            string printQueueName = func.GetArgumentValueByName("QueueName");

            // Changed only by the catch below.
            bool succeeded = true; // Assume success

            try
            {
                // Get a print server for the print queue
                PrintServer printServer = new PrintServer();

                // Instantiate the print queue object
                PrintQueue queue = new PrintQueue(printServer, printQueueName);

                // Get the print capabilities of the print queue. I'm observing that the Session PrintTicket does update after a new query for the PrintCapabilities.
                PrintCapabilities capabilitiesCurrentValue = queue.GetPrintCapabilities();
            }
            catch
            {
                // Covers a missing queue name and print system errors alike.
                succeeded = false;
            }

            func.AddReturnValueByNameIfNotNull(valStatusSucceeded, succeeded);

            return func;
        }

        /// <summary>
        /// Passes the given address or host name to the native export that installs an IPP queue
        /// for it. The native status is reduced to a single bool.
        /// </summary>
        public static FunctionDescription InstallIppQueue(AppServiceRequest request, FunctionDescription func)
        {
            string sPortOrHostName = func.GetArgumentValueByName("sPortOrHostName");

            int statusReturnEnumValue = -1; // Stays a failure when the export is missing
            using (UnmanagedLibrary printHelperUtilitiesDll = new UnmanagedLibrary(BuildTimeData.sPrintHelperUtilitiesDll, true))
            {
                var installDirectedIppQueueInstanceFromIpOrHostName = printHelperUtilitiesDll.GetUnmanagedFunction<InstallDirectedIppQueueInstanceFromIpOrHostName>(
                    "InstallDirectedIppQueueInstanceFromIpOrHostName");
                if (installDirectedIppQueueInstanceFromIpOrHostName != null)
                {
                    statusReturnEnumValue = installDirectedIppQueueInstanceFromIpOrHostName(sPortOrHostName);
                }
            }

            // 0 is success. Any other value, including the -1 kept when the export is missing,
            // gives false.
            func.AddReturnValueByNameIfNotNull("Result", statusReturnEnumValue == 0);

            return func;
        }

        /// <summary>
        /// Reads xTelemetryMode from this process's environment, using an empty string when it is
        /// unset, and returns it with the device and user ids from TelemetryUtility.
        /// </summary>
        public static FunctionDescription GetTelemetryModeDeviceIdAndUserId(AppServiceRequest request, FunctionDescription func)
        {
            string xTelemetryMode = Environment.GetEnvironmentVariable("xTelemetryMode") ?? "";

            (string devID, string userID) ids = TelemetryUtility.GetDeviceAndUserId();
            string device_Id = ids.devID;
            string user_Id = ids.userID;

            func.AddReturnValueByNameIfNotNull("xTelemetryMode", xTelemetryMode);

            func.AddReturnValueByNameIfNotNull("Device_Id", device_Id);
            func.AddReturnValueByNameIfNotNull("User_Id", user_Id);

            return func;
        }

        public static FunctionDescription ReadUserNameAndDomainNameFromSmartCard(AppServiceRequest request, FunctionDescription func)
        {
            string userName = string.Empty;
            string domainName = string.Empty;

            try
            {
                var cert = CacUtility.GetCurrentUserCertificateFromSmartCard();
                userName = cert.GetNameInfo(System.Security.Cryptography.X509Certificates.X509NameType.UpnName, false);
                var _findpos = userName.IndexOf("@");
                // A UPN with no '@' gives -1, and one that starts with '@' gives 0. In both cases
                // the name is kept whole.
                if (_findpos > 0)
                {
                    userName = userName.Substring(0, _findpos);
                }

                domainName = CacUtility.GetSubjectDomainNameComponent(cert);
            }
            catch
            {

            }

            func.AddReturnValueByNameIfNotNull("UserName", userName);
            func.AddReturnValueByNameIfNotNull("DomainName", domainName);

            return func;
        }

        /// <summary>
        /// Looks up a fully qualified domain name only when XtelemetryMode is Dev or Test, compared
        /// case-insensitively. Any other mode, including empty or null, returns an empty Fqdn
        /// without any network lookup.
        /// </summary>
        public static FunctionDescription UpdateFQDNTelemetryPropertyValueCache(AppServiceRequest request, FunctionDescription func)
        {
            string ipOrHostName = func.GetArgumentValueByName("IpOrHostName");
            string xTelemetryMode = func.GetArgumentValueByName("XtelemetryMode");

            string fqdn = string.Empty;

            if (!string.IsNullOrEmpty(xTelemetryMode)) // Bail out cleanly if telemetry is disabled completely
            {
                if (xTelemetryMode.Equals("Dev", StringComparison.OrdinalIgnoreCase) ||
                    xTelemetryMode.Equals("Test", StringComparison.OrdinalIgnoreCase)
                    )
                {
                    // Asks the utility to fall back to a DNS lookup when its first attempt fails.
                    bool dnsLookupIfFailure = true;
                    bool isIpValidAtAll; // Tells whether the input was a valid address at all
                    fqdn = IpAddressUtility.TryGetFullyQualifiedDomainNameFromIpOrHostName(ipOrHostName, dnsLookupIfFailure,
                                                            out isIpValidAtAll);
                    // An empty value is also returned when the input isn't a valid address or the
                    // lookup gives back the input unchanged. For example, an input printer1 that
                    // resolves to printer1 gives an empty Fqdn.
                    if (!isIpValidAtAll || fqdn == ipOrHostName)
                    {
                        fqdn = ""; // Send default marker value so that we can save time omitting this property from telemetry
                    }
                }
            }

            func.AddReturnValueByNameIfNotNull("Fqdn", fqdn);

            return func;
        }

        /// <summary>
        /// Builds telemetry about the client application in three steps. A document type guessed
        /// from the job title, the Office app path derived from it and the foreground window's app
        /// are combined by PsaTelemetryUtility into one filespec. The version is read from that
        /// file first, then from running processes named like SrcAppName, and last from this
        /// package's own version when SrcAppName is this package's exe.
        /// </summary>
        public static FunctionDescription UpdateAccessRestrictedTelemetryPropertyValueCache(AppServiceRequest request, FunctionDescription func)
        {
            string jobTitle = func.GetArgumentValueByName("JobTitle");
            string ipOrHostName = func.GetArgumentValueByName("IpOrHostName");
            string srcAppName = func.GetArgumentValueByName("SrcAppName");
            
            string pdlGuessFromJobTitle = null;
            string guessedMicrosoftOfficeAppFilespec = null;
            string clientAppFilespec = null;

            // The job title is the only input to this guess. Its result also becomes the final
            // fallback for ClientAppFilespec.
            pdlGuessFromJobTitle = PsaTelemetryUtility.GuessCreatorNamePdlFromDocumentName(jobTitle);

            // No Office lookup happens without a guess from the title.
            if (!string.IsNullOrEmpty(pdlGuessFromJobTitle))
            {
                guessedMicrosoftOfficeAppFilespec = PsaTelemetryUtility.LookUp32BitMsOfficeAppFilespecFromCreatorNamePdl(pdlGuessFromJobTitle);
            }

            string guessedClientAppFilespecFromForegroundWindow = PsaTelemetryUtility.GuessClientAppFilespecFromForegroundWindow();

            clientAppFilespec = PsaTelemetryUtility.FindClientAppFilespecByReverseEngineering(
                pdlGuessFromJobTitle,
                guessedMicrosoftOfficeAppFilespec,
                guessedClientAppFilespecFromForegroundWindow);
            string clientAppType = PsaTelemetryUtility.FindClientAppType(clientAppFilespec);

            string clientOSVersion = PsaTelemetryUtility.GetClientOSEdition();

            string clientAppVersion = string.Empty; // In the absence of anything else to fill this in with, return the desired empty string
            try
            {
                // GetVersionInfo throws for a file that can't be found, and the catch then leaves
                // the version empty. A file without a version resource gives a null FileVersion,
                // which the IsNullOrEmpty check below treats like an empty string.
                clientAppVersion = FileVersionInfo.GetVersionInfo(clientAppFilespec)?.FileVersion;
            }
            catch
            {

            }

            // Starts as an empty array, so the finally block can dispose it even when the process
            // lookup is skipped or throws.
            Process[] processes = new Process[0];
            try
            {
                if (string.IsNullOrEmpty(clientAppVersion))
                {
                    // Strips any directory and extension, so C:\Apps\Editor.exe becomes Editor,
                    // the form GetProcessesByName matches.
                    string clientAppProcessName = Path.GetFileNameWithoutExtension(srcAppName);

                    // NOTE: GetProcessesByName() takes the process name, i.e. the file name without extension, not a filespec
                    processes = Process.GetProcessesByName(clientAppProcessName);

                    foreach (Process process in processes)
                    {
                        // MainModule can throw for a process it may not access or one of a
                        // different bitness. That ends the loop in the empty catch and also skips
                        // the package-version fallback below.
                        FileVersionInfo ver = process.MainModule.FileVersionInfo;

                        // Let's update these if they didn't get updated before...
                        if (clientAppFilespec == PsaTelemetryUtility.UnknownApplication && process.MainModule.FileName != null && !string.IsNullOrEmpty(process.MainModule.FileName))
                        {
                            // Replaces the unknown-application placeholder with the first process
                            // path seen, even when that process turns out to have no version.
                            clientAppFilespec = process.MainModule.FileName;
                        }

                        if (ver != null)
                        {
                            clientAppVersion = ver.FileVersion;
                            if (!string.IsNullOrEmpty(clientAppVersion))
                            {
                                // Stops at the first process that has a non-empty version. With
                                // several instances, which one is chosen depends on the order
                                // GetProcessesByName returns.
                                break;
                            }
                        }
                    }

                    // Worst case - if the source app is our own package, use our own package version
                    if (string.IsNullOrEmpty(clientAppVersion))
                    {
                        // The package name plus .exe must equal SrcAppName, ignoring case, so a
                        // SrcAppName that includes a directory does not match. Package.Current
                        // throws in an unpackaged process, and the empty catch absorbs that.
                        string UWP_SMARTARGET_OBREFEN_EXE = (Windows.ApplicationModel.Package.Current.Id.Name + ".exe");

                        if (string.Compare(srcAppName, UWP_SMARTARGET_OBREFEN_EXE, StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            Windows.ApplicationModel.PackageVersion ver = Windows.ApplicationModel.Package.Current.Id.Version;
                            // The four version parts are joined with dots, for example 1.2.3.0.
                            clientAppVersion = $"{ver.Major}.{ver.Minor}.{ver.Build}.{ver.Revision}";
                        }
                    }
                }
            }
            catch
            {

            }
            finally
            {
                // Each Process returned by GetProcessesByName holds a handle and is disposed here,
                // whether or not the lookup succeeded.
                foreach (Process process in processes)
                {
                    process.Dispose();
                }
            }

            // Fall back to the PDL guess when no client app filespec could be determined
            if (string.IsNullOrEmpty(clientAppFilespec))
            {
                // The job-title guess, which may itself be null, is returned as the filespec when
                // nothing better was found.
                clientAppFilespec = pdlGuessFromJobTitle;
            }

            // Up to four values are returned, whatever mix of guesses produced them.
            func.AddReturnValueByNameIfNotNull("ClientAppFilespec", clientAppFilespec);
            func.AddReturnValueByNameIfNotNull("ClientAppVersion", clientAppVersion);
            func.AddReturnValueByNameIfNotNull("ClientAppType", clientAppType);
            func.AddReturnValueByNameIfNotNull("ClientOSEdition", clientOSVersion);

            return func;
        }

        /// <summary>
        /// Parses a configuration XML whose root holds Feature elements and turns them into yes/no
        /// flags and option strings. A missing file or directory keeps every default. Any other
        /// failure also keeps the defaults but fills XmlConfigParsingErrorMessage. A feature is
        /// identified by its first attribute's value, and a keyword is found by searching the
        /// element's whole serialized text, so Disabled anywhere inside it, in any attribute, child
        /// or text, counts.
        /// </summary>
        public static FunctionDescription ReadXMLConfigurationProperties(AppServiceRequest request, FunctionDescription func)
        {
            string filePath = func.GetArgumentValueByName("FilePath");

            const string enabled = "Enabled";
            const string disabled = "Disabled";
            const string featureAttrName = "Feature";
            const string featureReviewAndFeedback = "ReviewAndFeedback";
            const string featureObrefenWorkflowCentral = "ObrefenWorkflowCentral";
            const string featureOrderSupplies = "OrderSupplies";
            const string featureInstallPrinters = "InstallPrinters";
            const string featureAdaptiveLearning = "AdaptiveLearning";
            const string featureShareDiagnostics = "ShareDiagnostics";
            const string featurePrintingFromAppsOptions = "PrintingFromAppsOptions";
            const string attrPrintingFromAppsOptionsShowsOsNotification = "PFAShowsOsNotification";
            const string attrPrintingFromAppsOptionsOpenPrintPreview = "PFAOpenPrintPreview";
            const string attrPrintingFromAppsOptionsOpenDocumentEditor = "PFAOpenDocumentEditor";
            const string attrPrintingFromAppsOptionsPrintImmediately = "PFAPrintImmediately";
            const string featureScan = "Scan";
            const string featureAcquireFromCamera = "AcquirefromCamera";
            const string featureDeviceStatus = "DeviceStatus";
            const string featurePrintQueueSettings = "PrintQueueSettings";
            const string featureSupportCenter = "SupportCenter";

            // The defaults leave every feature on, diagnostics sharing not-forced, no parse error
            // and no printing option. Flags only move from no to yes, so repeated Feature elements
            // can only disable.
            string disableInstallPrinters = "no";
            string disableReviewAndFeedback = "no";
            string disableObrefenWorkflowCentral = "no";
            string disableOrderSupplies = "no";
            string disableScan = "no";
            string disableAcquireFromCamera = "no";
            string disableDeviceStatus = "no";
            string disablePrintQueueSettings = "no";
            string disableSupportCenter = "no";
            string disableAdaptiveLearning = "no";
            string enableForceShareDiagnosticData = "not-forced";
            string displayXmlConfigParsingError = "no";
            string xmlConfigParsingErrorMessage = "";
            string printingFromAppsOption = "";

            // The configuration file may be missing, so we carry on with the defaults if it can't be found.
            FileStream stream = null; // We sometimes want to write its size out with the exception message for diagnostics...
            try
            {
                stream = new FileStream(filePath, FileMode.Open, FileAccess.Read);
                XDocument doc = XDocument.Load(stream);
                // Only Feature elements that are direct children of the root are examined.
                // Elements with other names or at deeper levels are ignored.
                IEnumerable<XElement> features = doc.Root.Elements(featureAttrName);

                foreach (XElement feature in features)
                {
                    // FirstAttribute is the first attribute in document order, so the feature name
                    // has to come first. A Feature without attributes makes FirstAttribute null,
                    // which throws and ends parsing with an error message. For example, <Feature
                    // Name="Scan" State="Disabled"/> serializes with the text Disabled, which sets
                    // DisableScan to yes.
                    if (feature.FirstAttribute.Value == featureInstallPrinters && feature.ToString().Contains(disabled))
                    {
                        disableInstallPrinters = "yes";
                    }

                    if (feature.FirstAttribute.Value == featureReviewAndFeedback && feature.ToString().Contains(disabled))
                    {
                        disableReviewAndFeedback = "yes";
                    }

                    if (feature.FirstAttribute.Value == featureObrefenWorkflowCentral && feature.ToString().Contains(disabled))
                    {
                        disableObrefenWorkflowCentral = "yes";
                    }

                    if (feature.FirstAttribute.Value == featureOrderSupplies && feature.ToString().Contains(disabled))
                    {
                        disableOrderSupplies = "yes";
                    }

                    if (feature.FirstAttribute.Value == featureScan && feature.ToString().Contains(disabled))
                    {
                        disableScan = "yes";
                    }

                    if (feature.FirstAttribute.Value == featureAcquireFromCamera && feature.ToString().Contains(disabled))
                    {
                        disableAcquireFromCamera = "yes";
                    }

                    if (feature.FirstAttribute.Value == featureDeviceStatus && feature.ToString().Contains(disabled))
                    {
                        disableDeviceStatus = "yes";
                    }

                    if (feature.FirstAttribute.Value == featurePrintQueueSettings && feature.ToString().Contains(disabled))
                    {
                        disablePrintQueueSettings = "yes";
                    }

                    if (feature.FirstAttribute.Value == featureSupportCenter && feature.ToString().Contains(disabled))
                    {
                        disableSupportCenter = "yes";
                    }

                    if (feature.FirstAttribute.Value == featureAdaptiveLearning && feature.ToString().Contains(disabled))
                    {
                        disableAdaptiveLearning = "yes";
                    }

                    // For ShareDiagnostics, Disabled wins when both keywords appear, and an
                    // element with neither keeps not-forced. Enabled is not a substring of
                    // Disabled, so the two tests don't overlap.
                    if (feature.FirstAttribute.Value == featureShareDiagnostics && feature.ToString().Contains(disabled))
                    {
                        // This flag gets the keyword itself, Disabled or Enabled, not yes or no.
                        enableForceShareDiagnosticData = disabled;
                    }
                    else if (feature.FirstAttribute.Value == featureShareDiagnostics && feature.ToString().Contains(enabled))
                    {
                        enableForceShareDiagnosticData = enabled;
                    }

                    // The keywords are tested in a fixed priority order. If an element mentions
                    // several, the first in this order wins: PFAOpenPrintPreview together with
                    // PFAPrintImmediately gives open-print-preview. A later
                    // PrintingFromAppsOptions element replaces an earlier value only when it
                    // contains a keyword.
                    if (feature.FirstAttribute.Value == featurePrintingFromAppsOptions)
                    {
                        if (feature.ToString().Contains(attrPrintingFromAppsOptionsShowsOsNotification))
                        {
                            printingFromAppsOption = "show-os-notification";
                        }
                        else if (feature.ToString().Contains(attrPrintingFromAppsOptionsOpenPrintPreview))
                        {
                            printingFromAppsOption = "open-print-preview";
                        }
                        else if (feature.ToString().Contains(attrPrintingFromAppsOptionsOpenDocumentEditor))
                        {
                            printingFromAppsOption = "open-document-editor";
                        }
                        else if (feature.ToString().Contains(attrPrintingFromAppsOptionsPrintImmediately))
                        {
                            printingFromAppsOption = "print-immediately";
                        }
                    }
                }
            }
            catch (System.IO.FileNotFoundException)
            {
                // A missing file is logged and the defaults are returned with no error message and
                // no error display.
                BrabeVik.PrintHelper.Logging.LogErr("XML Configuration file doesn't exist: " + filePath);
            }
            catch (System.IO.DirectoryNotFoundException)
            {
                BrabeVik.PrintHelper.Logging.LogErr("XML Configuration file directory doesn't exist: " + filePath);
            }
            catch (Exception e)
            {
                // The message includes the exception type, its message and the file's length in
                // bytes. The length is 0 when the FileStream could not be opened, for example when
                // access is denied.
                xmlConfigParsingErrorMessage = String.Format("{0}: {1}, in AppService! Parsing {2} bytes of Common Configuration XML data",
                                                                e.GetType(), e.Message, stream?.Length ?? 0L);
                // The error is flagged for display only when XmlConfigService says parse errors
                // should be shown. The message is returned either way.
                if (Obrefen.Printers.Extensions.StoreApp.Utility.AppService.XmlConfigService.IsShowParseErrorsForXmlConfig())
                {
                    displayXmlConfigParsingError = "yes";
                }

                ObrefenDebug.Unreachable("==== " + xmlConfigParsingErrorMessage);
            }
            finally
            {
                // Closes the file on every path, including a successful parse.
                stream?.Dispose();
            }

            // Values and names are plain strings so that the caller can read them without type
            // conversion.
            func.AddReturnValueByNameIfNotNull("DisableInstallPrinters", disableInstallPrinters);
            func.AddReturnValueByNameIfNotNull("DisableReviewAndFeedback", disableReviewAndFeedback);
            func.AddReturnValueByNameIfNotNull("DisableObrefenWorkflowCentral", disableObrefenWorkflowCentral);
            func.AddReturnValueByNameIfNotNull("DisableOrderSupplies", disableOrderSupplies);
            func.AddReturnValueByNameIfNotNull("DisableAdaptiveLearning", disableAdaptiveLearning);
            func.AddReturnValueByNameIfNotNull("ForceShareDiagnosticData", enableForceShareDiagnosticData);
            func.AddReturnValueByNameIfNotNull("DisableScan", disableScan);
            func.AddReturnValueByNameIfNotNull("DisableAcquireFromCamera", disableAcquireFromCamera);
            func.AddReturnValueByNameIfNotNull("DisableDeviceStatus", disableDeviceStatus);
            func.AddReturnValueByNameIfNotNull("DisablePrintQueueSettings", disablePrintQueueSettings);
            func.AddReturnValueByNameIfNotNull("DisableSupportCenter", disableSupportCenter);
            func.AddReturnValueByNameIfNotNull("DisplayXmlConfigParsingError", displayXmlConfigParsingError);
            func.AddReturnValueByNameIfNotNull("XmlConfigParsingErrorMessage", xmlConfigParsingErrorMessage);
            func.AddReturnValueByNameIfNotNull("PrintingFromAppsOptions", printingFromAppsOption);

            return func;
        }

        /// <summary>
        /// Result comes only from XmlConfigService.IsShowParseErrorsForXmlConfig, the same check
        /// ReadXMLConfigurationProperties uses.
        /// </summary>
        public static FunctionDescription IsShowParseErrorsForXmlConfig(AppServiceRequest request, FunctionDescription func)
        {
            object temporaryArgumentWeKnowCouldBeNullIfNeverSet_PassedBackInBecomesOutputArgument = func.GetArgumentValueByName("XmlConfigParsingErrorMessage");

            func.AddReturnValueByNameIfNotNull("Result", Obrefen.Printers.Extensions.StoreApp.Utility.AppService.XmlConfigService.IsShowParseErrorsForXmlConfig());

            return func;
        }

        /// <summary>
        /// Reads one SNMP OID from a device through the native export into a buffer of 256
        /// characters. DataType is passed in by value and returned unchanged, because the delegate
        /// takes it only as an input int. The status is 0 when the export can't be resolved.
        /// </summary>
        public static FunctionDescription SnmpGetValueByType(AppServiceRequest request, FunctionDescription func)
        {
            string ipOrHostname = func.GetArgumentValueByName("IpOrHostname");
            string oid = func.GetArgumentValueByName("Oid"); // For example, "1.3.6.1.2.1.1.5.0"
            int dataType = func.GetArgumentValueByName("DataType");
            string readCommunityStringOrNull = func.GetArgumentValueByName("ReadCommunityStringOrNull");

            // The marshaler sizes the native buffer from this capacity, so the export can't write
            // more than 256 characters back through it.
            StringBuilder valueRead = new StringBuilder(256); // Make room as required

            int statusReturnEnumValue = 0;
            using (UnmanagedLibrary printHelperUtilitiesDll = new UnmanagedLibrary(BuildTimeData.sPrintHelperUtilitiesDll, true))
            {
                var snmpGetValueByType = printHelperUtilitiesDll.GetUnmanagedFunction<SnmpGetValueByTypeDelegate>(
                    "SnmpGetValueByType");
                if (snmpGetValueByType != null)
                {
                    // A null read community string is passed to the native side as a null pointer.
                    statusReturnEnumValue = snmpGetValueByType(ipOrHostname, oid, dataType, readCommunityStringOrNull, valueRead);
                }
            }

            func.AddReturnValueByNameIfNotNull("ReturnValue", statusReturnEnumValue);
            func.AddReturnValueByNameIfNotNull("ValueRead", valueRead.ToString());
            func.AddReturnValueByNameIfNotNull("DataType", dataType); // No point in testing it if it equaled SNMPTypeError. We'll have to test for that in the caller, where we have our own enum.

            return func;
        }

        /// <summary>
        /// Sends NewValueString, interpreted as DataType, to the native set export for one OID. The
        /// write community argument is looked up as writeCommunityStringOrNull with a lowercase w,
        /// so callers must use that exact spelling.
        /// </summary>
        public static FunctionDescription SnmpSetValueByType(AppServiceRequest request, FunctionDescription func)
        {
            string ipOrHostname = func.GetArgumentValueByName("IpOrHostname");
            string oid = func.GetArgumentValueByName("Oid"); // For example, "1.3.6.1.2.1.1.5.0"
            int dataType = func.GetArgumentValueByName("DataType");
            string newValueString = func.GetArgumentValueByName("NewValueString");
            string writeCommunityStringOrNull = func.GetArgumentValueByName("writeCommunityStringOrNull");

            int statusReturnEnumValue = 0;
            using (UnmanagedLibrary printHelperUtilitiesDll = new UnmanagedLibrary(BuildTimeData.sPrintHelperUtilitiesDll, true))
            {
                var snmpSetValueByType = printHelperUtilitiesDll.GetUnmanagedFunction<SnmpSetValueByTypeDelegate>(
                    "SnmpSetValueByType");
                if (snmpSetValueByType != null)
                {
                    statusReturnEnumValue = snmpSetValueByType(ipOrHostname, oid, dataType, newValueString, writeCommunityStringOrNull);
                }
            }

            // Only the native status comes back. The device's resulting value is not read again.
            func.AddReturnValueByNameIfNotNull("ReturnValue", statusReturnEnumValue);

            return func;
        }
        #endregion

        #region Common Core AppService native code included inline to avoid importing the entire SDK's cpp and hpp files into this project or its solution!
        // Delegates for the functions exported by the native helper DLL

        private delegate int EnumerateFormsDatabaseDelegate([MarshalAs(UnmanagedType.LPWStr), In] string sPrinterName,
                                                                [MarshalAs(UnmanagedType.Bool), In] bool bIncludeBuiltInForms,
                                                                [MarshalAs(UnmanagedType.Bool), In] bool bIncludePrinterForms,
                                                                [MarshalAs(UnmanagedType.LPWStr), Out] out string formDataXml,
                                                                out uint sizeInCharsOut);

        /// <summary>
        /// The printer names go in as one string, and the response comes back as an out string with
        /// its length. The out string is marshaled the same way as FormDataXml in
        /// EnumerateFormsDatabaseDelegate.
        /// </summary>
        private delegate int GetMultiplePrinterIpOrHostNameAndPortMonitorNameAndSnmpReadCommunityNameStandardMethodDelegate([In][MarshalAs(UnmanagedType.LPWStr)]string sPrinterNames,
                                                                                                                                [MarshalAs(UnmanagedType.LPWStr)] out string sResponse,
                                                                                                                                out uint sizeInCharsOut,
                                                                                                                                [In] bool fIgnoreManualOverrides);

       /// <summary>
       /// Returns uint, unlike the int status of the other delegates.
       /// </summary>
       private delegate uint GetPageLevelPrintTicketsFromXpsSpoolFileForJobCurrentlyBeingRenderedByPsaDelegate([MarshalAs(UnmanagedType.LPWStr), In]string sPrinterName,
                                                                                                                [MarshalAs(UnmanagedType.LPWStr), In] string sOutputFileFullPath);

        /// <summary>
        /// Parameter order, types and character width must match the native export. The two
        /// StringBuilders are wide-character out buffers whose capacity the caller sets.
        /// </summary>
        private delegate int GetPrinterIpOrHostNameAndSnmpReadCommunityNameStandardMethodDelegate(    [MarshalAs(UnmanagedType.LPWStr), In] string sPrinterName,
                                                                                                    [MarshalAs(UnmanagedType.LPWStr), Out] StringBuilder szIpOrHostNameOut_cch256,
                                                                                                    out int ePortMonitorTypeValue,
                                                                                                    [MarshalAs(UnmanagedType.LPWStr), Out] StringBuilder szSnmpReadCommunityNameOut_cch256,
                                                                                                    [In] bool fIgnoreManualOverrides);

        /// <summary>
        /// InstallIppQueue treats a return of 0 as success.
        /// </summary>
        private delegate int InstallDirectedIppQueueInstanceFromIpOrHostName([MarshalAs(UnmanagedType.LPWStr), In] string sIpOrHostName);

        /// <summary>
        /// Job name, document path, data type and the telemetry fields all go in as inputs. Only
        /// the int status comes back.
        /// </summary>
        private delegate int SubmitPrintReadyFileToQueueDelegate(
                                    [MarshalAs(UnmanagedType.LPWStr), In] string sPrinterName,
                                    [MarshalAs(UnmanagedType.LPWStr), In] string sJobName,
                                    [MarshalAs(UnmanagedType.LPWStr), In] string sDocumentFilespec,
                                    [MarshalAs(UnmanagedType.LPWStr), In] string sDataType,
                                    [In] int numPagesForTelemetry,
                                    [MarshalAs(UnmanagedType.LPWStr), In] string callingApplicationForTelemetry,
                                    [In] int eDocumentFormatValueForXcpt,
                                    [In] int eDocumentReadingOrientationValueForXcpt,
                                    [MarshalAs(UnmanagedType.LPWStr), In] string sOptionalDataToPrepend // Used to send the implicit tray name for IPP to select
                                    );

        /// <summary>
        /// Values carried in the DataType argument of the SNMP handlers. SNMPTypeError marks a
        /// failed type, which SnmpGetValueByType leaves for its caller to test.
        /// </summary>
        private enum SnmpDataTypeEnum : int
        {
            SNMPTypeError = -1,
            SNMPTypeInteger = 2,
            SNMPTypeString = 4
        };

        /// <summary>
        /// valueRead is an out-only wide buffer, so its starting contents are not copied to the
        /// native side.
        /// </summary>
        private delegate int SnmpGetValueByTypeDelegate([System.Runtime.InteropServices.In][System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPWStr)]  string ipOrHostname,
                                                [System.Runtime.InteropServices.In][System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPWStr)]  string oid, // Like "1.3.6.1.2.1.1.5.0"
                                                [System.Runtime.InteropServices.In]                                                                                 int dataType,
                                                [System.Runtime.InteropServices.In][System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPWStr)]  string readCommunityStringOrNull,
                                                [System.Runtime.InteropServices.Out][System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPWStr)] StringBuilder valueRead
                                                );

        /// <summary>
        /// Every parameter is input only, and the result is the int status that SnmpSetValueByType
        /// returns.
        /// </summary>
        private delegate int SnmpSetValueByTypeDelegate([System.Runtime.InteropServices.In][System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPWStr)]  string ipOrHostname,
                                                        [System.Runtime.InteropServices.In][System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPWStr)]  string oid, // Like "1.3.6.1.2.1.1.5.0"
															                                                                                                                [System.Runtime.InteropServices.In]     int dataType,
                                                        [System.Runtime.InteropServices.In][System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPWStr)]  string newValueString,
                                                        [System.Runtime.InteropServices.In][System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPWStr)]  string writeCommunityStringOrNull);

        #endregion

    }
}
