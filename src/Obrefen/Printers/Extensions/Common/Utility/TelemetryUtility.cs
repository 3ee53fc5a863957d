using Microsoft.ApplicationInsights.Extensibility;
using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using VersionAndDate;
using Microsoft.ApplicationInsights;
using System.Net;
using System.Diagnostics;
using System.Reflection;
using System.Management;
using Windows.Storage;
using Windows.System.Profile;

namespace Obrefen.Printers.Extensions.Common.Utility
{
    /// <summary>
    /// BSD 6432: Setting of Common Attributes required for Telemetry Events
    /// </summary>
    public class TelemetryUtility
    {
        private static string _productName;

        private bool _bIsTelemetryEnabled;

        private readonly object _telemetryUtilityBackgroundTaskLock = new object();

        private string _sessionId = System.Guid.NewGuid().ToString();
        private readonly Dictionary<string, string> _CommonAttributes = new Dictionary<string, string>();

        public static string DeviceId { get; set; }

        public static string UserId { get; set; }

        public string SessionID
        {
            get { return _sessionId; }
            set { _sessionId = value; }
        }

        public static string CurrentOS
        {
            get
            {
                if (_currentOS == null)
                {
                    _currentOS = ObrefenPrinterExtensionAdditionsWRT.OperatingSystem.GetCurrentOSNameForLowLevelUtilitiesAndTelemetry();
                }
                return _currentOS;
            }
        }

        public static DateTime StoreAppStartTime
        {
            get
            {
                try
                {
                    DateTime startTime = DateTime.Parse(
                        (string)ApplicationData.Current.LocalSettings.Values[$"TelemetryAppStartTime_{BrabeVik.PrintHelper.Program._instanceNumber}"],
                        System.Globalization.CultureInfo.InvariantCulture,
                        System.Globalization.DateTimeStyles.RoundtripKind);
                    return startTime;
                }
                catch (Exception e)
                {
                    ObrefenDebug.Unreachable("TelemetryUtility.AppStartTime could not be read from LocalSettings: " + e.Message);
                    throw;
                }
            }
        }

        public static int PrintHelperStartCount
        {
            get
            {
                try
                {
                    int? startCount = ApplicationData.Current.LocalSettings.Values[$"TelemetryPrintHelperStartCount_{BrabeVik.PrintHelper.Program._instanceNumber}"] as int?;
                    return startCount.GetValueOrDefault();
                }
                catch (Exception e)
                {
                    ObrefenDebug.Unreachable("TelemetryUtility.PrintHelperStartCount could not be read from LocalSettings: " + e.Message);
                    throw;
                }
            }
        }

        public static string PRODUCT_NAME
        {
            get { return _productName; }
            set { _productName = value; }
        }

        public string ApplicationName
        {
            get { return _CommonAttributes["ApplicationName"]; }
            set { _CommonAttributes["ApplicationName"] = value; }
        }

        public string ApplicationVersion { get; set; }

        private static string X_CPD_TELEMETRY_INSIGHTS_PROD
        {
            get { return "<prod-instrumentation-key>"; }
        }

        private static string X_CPD_TELEMETRY_INSIGHTS_TEST
        {
            get { return "<test-instrumentation-key>"; }
        }

        private static string X_CPD_TELEMETRY_INSIGHTS_DEV
        {
            get { return "<dev-instrumentation-key>"; }
        }

        /// <summary>
        /// Chooses the instrumentation key from the build number and the xTelemetryMode environment variable.
        /// </summary>
        private static string GetInstrumentationKey()
        {
            string instrumentationKey;
            // XVERSION_NUM_STRING must hold at least four comma-separated parts; index 3 is the
            // fourth, e.g. "1, 2, 3, 999" becomes "1,2,3,999" and yields "999". Fewer parts throws
            // while the static InstrumentationKey initializer runs.
            string buildNumber = VersionAndDate.VersionAndDate.XVERSION_NUM_STRING.Replace(" ", "").Split(new char[] { ',' })[3];
            string xTelemetryMode = Environment.GetEnvironmentVariable("xTelemetryMode");

            instrumentationKey = X_CPD_TELEMETRY_INSIGHTS_PROD;

            // Any build number containing "999" selects the dev key, e.g. "1999" as well as "999";
            // the xTelemetryMode check below runs afterwards and can still change the choice.
            if (buildNumber.Contains("999"))
            {
                instrumentationKey = X_CPD_TELEMETRY_INSIGHTS_DEV;
            }

            // An unset or unrecognised xTelemetryMode keeps the key chosen above; matching ignores
            // case.
            if (!string.IsNullOrEmpty(xTelemetryMode))
            {
                if (xTelemetryMode.Equals("Dev", StringComparison.OrdinalIgnoreCase))
                {
                    instrumentationKey = X_CPD_TELEMETRY_INSIGHTS_DEV;
                }
                else if (xTelemetryMode.Equals("Test", StringComparison.OrdinalIgnoreCase))
                {
                    instrumentationKey = X_CPD_TELEMETRY_INSIGHTS_TEST;
                }
                else if (xTelemetryMode.Equals("Prod", StringComparison.OrdinalIgnoreCase))
                {
                    instrumentationKey = X_CPD_TELEMETRY_INSIGHTS_PROD;
                }
            }

            return instrumentationKey;
        }

        private bool AreCommonAttributesSet { get; set; }

        public TelemetryUtility()
        {
            // The opt-out is sampled once at construction; a later registry change does not affect
            // this instance.
            _bIsTelemetryEnabled = IsTelemetryAllowedAtAll;

            ApplicationName = Process.GetCurrentProcess().ProcessName;
            ApplicationVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();
            // Replaces the random GUID set in the field initializer; if the stored value is
            // missing or not a string, SessionID becomes null.
            SessionID = ApplicationData.Current.LocalSettings.Values[$"TelemetrySessionID_{BrabeVik.PrintHelper.Program._instanceNumber}"] as string;
        }

        /// <summary>
        /// Applies to this instance only.
        /// </summary>
        /// <returns></returns>
        public bool IsTelemetryAllowed()
        {
            return this._bIsTelemetryEnabled;
        }

        /// <summary>
        /// Applies to all telemetry instances.
        /// </summary>
        public static bool IsTelemetryAllowedAtAll
        {
            get
            {
                string regTelemetryString = null;

                try
                {
                    // Reads the per-user opt-out from the 64-bit HKCU view. A missing key or
                    // value, or any exception while reading, leaves the setting treated as "on".
                    using (var baseKey = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.CurrentUser,
                        Microsoft.Win32.RegistryView.Registry64))
                    using (var hkcuEx64 = baseKey?.OpenSubKey(@"Software\Classes\Local Settings\Printers\PropertyBags\Manufacturers\Obrefen"))
                    {
                        // A registry value that is not a string makes this cast throw, and the
                        // empty catch below then treats telemetry as allowed.
                        regTelemetryString = (string)hkcuEx64?.GetValue("ShareDiagnosticDataUser", "on");
                    }
                }
                catch { }

                // Only the exact text "off", in any case, disables telemetry; every other value,
                // including an empty string, allows it.
                regTelemetryString = regTelemetryString?.ToLowerInvariant() ?? "on";

                return regTelemetryString != "off";
            }
        }

        /// <summary>
        /// Applies to this instance only.
        /// </summary>
        public bool SetTelemetryAllowedAtAll
        {
            set
            {
                _bIsTelemetryEnabled = value;
                string telemetryString = value ? "on" : "off";
            }
        }

        /// <summary>
        /// Applies to all log files.
        /// </summary>
        /// <param name="text"></param>
        private void AppendTextToTelemetryLogFileIfAssertionsEnabled(string text)
        {
        }

        /// <summary>
        /// Establish Telemetry event common attributes
        /// </summary>
        private void SetCommonAttributes()
        {
            // Runs before the context fields below are assigned so that UserId and DeviceId are
            // filled in; on WMI failure both are null.
            InitializeDeviceAndUserId();

            // Overwrite default values set by the context:
            tc.Context.Device.OperatingSystem = CurrentOS;
            tc.Context.Session.Id = SessionID;
            tc.Context.InstrumentationKey = InstrumentationKey;
            tc.Context.User.Id = UserId;
            tc.Context.Device.Id = DeviceId;

            // Store the User UI Language here (which matches the ResW localization language)
            _CommonAttributes["ClientOSLang"] = System.Globalization.CultureInfo.CurrentUICulture.Name;
            _CommonAttributes["ClientAppLang"] = GetLanguage();
            _CommonAttributes["Arch"] = ObrefenPrinterExtensionAdditionsWRT.OperatingSystem.GetOsArchitectureName();
            _CommonAttributes["ClientOSRegion"] = GetPlace();
            // Carries the same hash as the context device id, so events can still be grouped by
            // device when a consumer reads only custom properties.
            _CommonAttributes["device_Id"] = DeviceId; // Required by Windows Core OS team to report on devices for OS data handling and trends
            // Report Windows build
            _CommonAttributes[$"ClientOSBuild"]  = ObrefenPrinterExtensionAdditionsWRT.OperatingSystem.BuildNumber;
            _CommonAttributes["ApplicationVersion"] = VersionAndDate.VersionAndDate.XABOUT_BOX_VERSION_WO_DATE_STRING;

            // Plain host, domain and user names are added only when the key is not the production
            // key, so production events carry only hashed identifiers.
            if (InstrumentationKey != X_CPD_TELEMETRY_INSIGHTS_PROD)
            {
                // Get hostname and domain here for help with debugging
                _CommonAttributes[$"device_Id_Name"] = Dns.GetHostName();

                // An empty DNS domain (machine not joined to a domain) falls back to the machine
                // name alone.
                if (IPGlobalProperties.GetIPGlobalProperties().DomainName.Length > 0)
                {
                    _CommonAttributes[$"userDomain_Name"] = Environment.UserDomainName + "." + IPGlobalProperties.GetIPGlobalProperties().DomainName;
                }
                else
                {
                    _CommonAttributes[$"userDomain_Name"] = Environment.MachineName;
                }

                var user = ObrefenPrinterExtensionAdditionsWRT.OperatingSystem.GetCurrentUserNameForLowLevelUtilitiesAndTelemetry();
                if (!string.IsNullOrEmpty(user))
                {
                    _CommonAttributes[$"user_Id_Name"] = user;
                }
            }

            // Set role instance and role name to hashes of the host name and the user name
            using (HashAlgorithm hashService = new SHA256CryptoServiceProvider())
            {
                // The first 16 bytes of the 32-byte SHA-256 digest are exactly enough to form a
                // Guid, giving a stable, non-reversible host identifier.
                var hashBytes = hashService.ComputeHash(Encoding.UTF8.GetBytes(Dns.GetHostName()));
                var truncatedHashBytes = new byte[16];
                Buffer.BlockCopy(hashBytes, 0, truncatedHashBytes, 0, 16);
                tc.Context.Cloud.RoleInstance = new Guid(truncatedHashBytes).ToString();

                // The same hash instance is reused; ComputeHash resets state between calls, so the
                // user hash does not depend on the host hash.
                var userHashBytes = hashService.ComputeHash(Encoding.UTF8.GetBytes(Environment.UserName));
                var userTruncatedHashBytes = new byte[16];
                Buffer.BlockCopy(userHashBytes, 0, userTruncatedHashBytes, 0, 16);
                tc.Context.Cloud.RoleName = new Guid(userTruncatedHashBytes).ToString();
            }
        }

        /// <summary>
        /// Gets the local IPv4 address used for outgoing traffic, or "0.0.0.0" if it cannot be determined.
        /// </summary>
        /// <returns></returns>
        private string GetIPAddress()
        {
            using var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.IP);
            {
                // Connect will set the local end point automatically:
                try
                {
                    socket.Connect("1.2.3.4", 12345); // IP and Port do not need to be valid
                }
                catch { }

                var endPoint = socket.LocalEndPoint as IPEndPoint;
                return endPoint?.Address.ToString() ?? "0.0.0.0";
            }
        }

        /// <summary>
        /// Sets DeviceId and UserId.
        /// </summary>
        private void InitializeDeviceAndUserId()
        {
            (string deviceId, string userId) = GetDeviceAndUserId();
            DeviceId = deviceId;
            UserId = userId;
        }

        /// <summary>
        /// Get GUIDs in the form of strings that represent the windows device and the windows account, built from
        /// hashes of the system UUID, identifying number, host and domain names and the account name.
        /// </summary>
        /// <returns>Device and User Guid IDs, or nulls on failure.</returns>
        internal static (string, string) GetDeviceAndUserId()
        {
            string deviceId;
            string userId;

            try
            {
                // Get UUID information for the OS
                using var osuuid = new ManagementObjectSearcher("SELECT UUID, IdentifyingNumber FROM Win32_ComputerSystemProduct");
                using var collection = osuuid.Get();
                ManagementObject mo = null;
                foreach (ManagementObject objectItem in collection)
                {
                    mo = objectItem;
                    break;
                }

                // If WMI returns no rows, mo stays null and this throws; the catch below then
                // turns that into (null, null).
                object mgtUUID = mo["UUID"];
                object mgIdentifyingNumber = mo["IdentifyingNumber"];

                // We want to create a device id that is a hash of the uuid, serial number, and user account name.
                var machineName = Dns.GetHostName();
                // Host, user domain and DNS domain are combined so that the same hardware joined
                // to different domains gives different ids.
                var domainName = machineName + "." + Environment.UserDomainName + "." + IPGlobalProperties.GetIPGlobalProperties().DomainName;
                string deviceCid = string.Format("{0} : {1} : {2}", mgtUUID, mgIdentifyingNumber, domainName);
                deviceId = GeneralUtility.GetCaseInsensitiveHashGuid(deviceCid);

                // We want to create a user id that is a hash of username and device name
                string userCid = Environment.UserName + " : " + domainName;
                // The user id depends on the same host and domain string as the device id, so one
                // account on two machines yields two ids.
                userId = GeneralUtility.GetCaseInsensitiveHashGuid(userCid);
            }
            catch (Exception e)
            {
                ObrefenDebug.Unreachable("GetDeviceAndUserId() failed. This is often caused by a corrupt WMI database so skipping sending a #113 Trace: " + e.Message);
                // return invalid guid strings;
                return (null, null);
            }

            return (deviceId, userId);
        }

        // Common telemetry client object shared by all telemetry instances.
        private static readonly TelemetryClient tc = new TelemetryClient(TelemetryConfiguration.CreateDefault());

        private static object _telemetryLogFileLock = new object();

        private static string _currentOS = null;

        /// <summary>
        /// Computed once per process on first use of the type, so xTelemetryMode changes after that
        /// have no effect on the key.
        /// </summary>
        private static string InstrumentationKey { get; } = GetInstrumentationKey();

        /// <summary>
        /// Method to track Event using the TelemetryClient instance
        /// </summary>
        /// <param name="eventType"></param>
        /// <param name="properties"></param>
        /// <param name="metrics"></param>
        /// <returns></returns>
        public void TrackEventIfAllowed(string eventType,
            Dictionary<string, string> properties = null,
            Dictionary<string, double> metrics = null,
            bool stateOverride = false)
        {

            if (!IsTelemetryAllowed() && !stateOverride)
            {
                return;
            }

            var task = Task.Run(() =>
            {
                // Serialises the lazy common-attribute setup and the sends of this instance; a
                // static client is still shared with other instances.
                lock (_telemetryUtilityBackgroundTaskLock)
                {
                    try
                    {
                        // The opt-out is checked again inside the task because
                        // SetTelemetryAllowedAtAll may have changed it after the task was queued.
                        if (_bIsTelemetryEnabled || stateOverride) // this instance can override
                        {
                            // Only do this when needed (this still does look like the optimal place to generate setup telemetry data once)
                            if (!AreCommonAttributesSet)
                            {
                                SetCommonAttributes();
                                AreCommonAttributesSet = true;
                            }

                            if (properties == null)
                            {
                                properties = new Dictionary<string, string>();
                            }

                            // Add/Merge Common Attributes to properties, if not already set
                            IDictionary<string, string> allProperties = properties.Concat(
                                _CommonAttributes.Where(kvp => !properties.ContainsKey(kvp.Key)))
                                .ToDictionary(kvp => kvp.Key, kvp => kvp.Value);

                            if (metrics != null)
                            {
                                tc.TrackEvent(eventType, allProperties, metrics);
                            }
                            else
                            {
                                tc.TrackEvent(eventType, allProperties, null);
                            }

                            // Flushing after each event keeps it from being lost if the helper
                            // process exits soon afterwards.
                            Flush();
                        }
                    }
                    catch (Exception e)
                    {
                        // Send failures are swallowed on the background task so telemetry can
                        // never crash the caller.
                        ObrefenDebug.Assert(false, $"Telemetry {eventType} event could not be sent: {e.Message}", "false");
                    }
                }
            });
        }

        /// <summary>
        /// Method to send an Exception Trace for the given operation id.
        /// The message is formatted by <see cref="FormatMessageArgForTrace"/>.
        /// </summary>
        /// <param name="operationId"></param>
        /// <param name="e"></param>
        /// <param name="optionalContextInfo"></param>
        /// <param name="properties"></param>
        public static void TrackTraceIfAllowed(int operationId, Exception e, string optionalContextInfo = null,
            Dictionary<string, string> properties = null)
        {
            if (!IsTelemetryAllowedAtAll)
            {
                return;
            }

            // Each static trace uses a fresh instance so that operation_Id is added only to that
            // instance's common attributes and not to other events.
            TelemetryUtility telemetryUtility = new TelemetryUtility();
            // Set before the first send so the lazy common-attribute merge includes it in the
            // trace properties.
            telemetryUtility._CommonAttributes["operation_Id"] = operationId.ToString();

            string message = FormatMessageArgForTrace(operationId, e, optionalContextInfo);
            ObrefenDebug.Unreachable($"A failure has been detected, sending Telemetry Trace #{operationId}.");
            telemetryUtility.TrackTraceIfAllowed(message, properties);
        }

        /// <summary>
        /// Sends Telemetry Trace with the args formatted as needed
        /// </summary>
        /// <param name="message"></param>
        /// <param name="properties"></param>
        private void TrackTraceIfAllowed(string message, Dictionary<string, string> properties = null)
        {
            if (!IsTelemetryAllowed())
            {
                return;
            }

            // Registered like a request's task, so that the helper's exit paths wait for the trace to be sent.
            BackgroundWorkerTaskSynchronization.BackgroundWorkerTaskIsStarting();
            var task = Task.Run(() =>
            {
                try
                {
                    if (_bIsTelemetryEnabled) // this instance can override
                    {
                        // Only do this when needed (this still does look like the optimal place to generate setup telemetry data once)
                        if (!AreCommonAttributesSet)
                        {
                            SetCommonAttributes();
                            AreCommonAttributesSet = true;
                        }

                        if (properties == null)
                        {
                            properties = new Dictionary<string, string>();
                        }

                        IDictionary<string, string> allProperties = properties.Concat(
                            _CommonAttributes.Where(kvp => !properties.ContainsKey(kvp.Key)))
                            .ToDictionary(kvp => kvp.Key, kvp => kvp.Value);

                        tc.TrackTrace(message, allProperties);

                        Flush();
                    }
                }
                catch (Exception e)
                {
                    ObrefenDebug.Assert(false, $"Telemetry Trace could not be sent: {e.Message}", "false");
                }
                finally
                {
                    BackgroundWorkerTaskSynchronization.BackgroundWorkerTaskIsCompleted();
                }

                return;
            });
        }

        /// <summary>
        /// format the exception into the expected string format, which is:
        ///
        /// "[#operationId] Exception Message='...'\n\nType='...'\n\nHResult='0x...'\n\nSource='...'\n\n
        /// Target Site='...'\n\nStack Trace='...'" followed by the inner exception details and the optional context info.
        /// </summary>
        /// <param name="operationId"></param>
        /// <param name="e"></param>
        /// <param name="optionalContextInfo"></param>
        /// <returns></returns>
        public static string FormatMessageArgForTrace(int operationId, Exception e, string optionalContextInfo = null)
        {
            string message;

            // If args message starts with a '@' use it exactly as-is without prepending Exception/Type, or appending optionalContextInfo.
            if (e.Message.StartsWith("@"))
            {
                message = e.Message.TrimStart(new char[] { '@' });
            }
            else
            {
                message = $"Exception Message='{e.Message ?? "(unknown)"}'";

                if (default != e.GetType())
                {
                    message += $"\n\nType='{e.GetType()}'";
                }

                if (e.HResult != 0)
                {
                    message += $"\n\nHResult='0x{e.HResult:X8}'";
                }

                if (default != e.Source)
                {
                    message += $"\n\nSource='{e.Source}'";
                }

                if (default != e.TargetSite)
                {
                    message += $"\n\nTarget Site='{e.TargetSite}'";
                }

                if (default != e.StackTrace)
                {
                    message += $"\n\nStack Trace='{e.StackTrace}'";
                }

                if (default != e.InnerException)
                {
                    if (e.InnerException.Message != null)
                    {
                        message += $"\n\nInner Exception Message='{e.InnerException.Message}'";
                    }
                    if (e.InnerException.GetType() != default)
                    {
                        message += $"\n\nType='{e.InnerException.GetType()}'";
                    }

                    if (e.InnerException.HResult != 0)
                    {
                        message += $"\n\nHResult='0x{e.InnerException.HResult:X8}'";
                    }

                    if (default != e.InnerException.Source)
                    {
                        message += $"\n\nSource='{e.InnerException.Source}'";
                    }

                    if (default != e.InnerException.TargetSite)
                    {
                        message += $"\n\nTarget Site='{e.InnerException.TargetSite}'";
                    }

                    if ((default != e.InnerException) && (e.InnerException.StackTrace != null))
                    {
                        message += $"\n\nInner Exception Stack Trace='{e.InnerException.StackTrace}'";
                    }
                }

                if (optionalContextInfo != null)
                {
                    message += $"\n\nAdditional Context Info='{optionalContextInfo}'";
                }

                // Capped at 32767 characters: 32764 kept plus "..." makes exactly 32767. The
                // "[#id] " prefix added afterwards can take the final text above that limit.
                if (message.Length > 32767) // MaxTraceMessageSize
                {
                    message = message.Substring(0, 32764) + "...";
                }
            }

            // Every trace starts with the operation id, e.g. "[#113] Exception Message='...'".
            message = $"[#{operationId}] {message}";
            return message;
        }

        public static ulong GetOsVersionBuildNumber()
        {
            string deviceFamilyVersion = AnalyticsInfo.VersionInfo.DeviceFamilyVersion;
            ulong version;
            if (ulong.TryParse(deviceFamilyVersion, out version))
            {
                // DeviceFamilyVersion packs four 16-bit parts into a ulong (major, minor, build,
                // revision from high to low); bits 16-31 are the third part, e.g.
                // 0x000A00004A610000 gives 0x4A61 = 19041. A value that does not parse as a ulong
                // gives 0.
                ulong buildNumber = (version & 0x00000000FFFF0000UL) >> 16;

                return buildNumber;
            }
            return 0;
        }

        public void Flush()
        {
            tc.Flush();
        }
        /// <summary>
        /// Gets the region part in parentheses of the current culture's English name.
        /// </summary>
        /// <returns></returns>
        public static string GetPlace()
        {
            string englishName = System.Globalization.CultureInfo.CurrentCulture.EnglishName;

            try
            {
                // For "English (United States)" this takes the text between the first '(' and the
                // last ')', giving "United States". Without parentheses Substring throws and the
                // full English name is returned.
                string country = englishName.Substring(englishName.IndexOf('(') + 1,
                    englishName.LastIndexOf(')') - englishName.IndexOf('(') - 1);
                return country;
            }
            catch
            {
                // If parsing fails return the original string
                return englishName;
            }
        }

        // Wrapping in case we need to add additional code between the Win32 API and our use
        [DllImport("Kernel32.dll", CharSet = CharSet.Unicode, SetLastError = false)]
        private static extern UInt16 GetUserDefaultUILanguage();
        /// <summary>
        /// Using GetUserDefaultUILanguage, since we want the user language here, not .netFramework AppContext culture.
        /// </summary>
        /// <returns></returns>
        public static string GetLanguage()
        {
            string language;
            UInt16 userDefaultLangId = GetUserDefaultUILanguage();
            UInt16 primaryDefaultLanguage = userDefaultLangId;

            // Map the primary language bits of the language id
            switch ((byte)(0xFF & primaryDefaultLanguage))
            {
                case 1: language = "Arabic"; break;
                case 9: language = "English (United States)"; break;
                case 2: language = "Bulgarian"; break;
                case 3: language = "Catalan"; break;
                case 5: language = "Czech"; break;
                case 6: language = "Danish"; break;
                case 7: language = "German"; break;
                case 8: language = "Greek"; break;
                case 10: language = "Spanish (Castilian)"; break;
                case 11: language = "Finnish"; break;
                case 12: language = "French (Parisian)"; break;
                case 13: language = "Hebrew"; break;
                case 26: language = "Croation"; break;
                case 14: language = "Hungarian"; break;
                case 16: language = "Italian"; break;
                case 17: language = "Japanese"; break;
                case 18: language = "Korean"; break;
                case 19: language = "Netherlands"; break;
                case 20: language = "Norwegian"; break;
                case 21: language = "Polish"; break;
                case 22: language = "Portugese (Brazilian)"; break;
                case 24: language = "Romanian"; break;
                case 25: language = "Russian"; break;
                case 29: language = "Swedish"; break;
                case 31: language = "Turkish"; break;
                case 34: language = "Ukranian"; break;
                // Primary language 4 (Chinese) needs the full LANGID to tell traditional from
                // simplified; unlisted Chinese variants fall back to traditional.
                case 4:
                    switch (primaryDefaultLanguage)
                    {
                        case 1028:  // zh-TW
                        case 3076:  // zh-HK
                            language = "Tradiational Chinese";
                            break;
                        case 2052:  // zh-CN
                        case 4100:  // zh-SG
                            language = "Simplified Chinese";
                            break;
                        default:
                            language = "Tradiational Chinese";
                            break;
                    }
                    break;
                // Any unlisted primary language is reported as English.
                default:
                    // Unknown language: default to English.
                    language = "English (United States)";
                    break;
            }
            return language;
        }

        /// <summary>
        /// Builds a privacy safe telemetry printer ID from a hash of either the ip address or hostname,
        /// the fully qualified name, or the serial number of the device.
        /// </summary>
        /// <param name="deviceIpOrHostName">Printer ip address or hostname</param>
        /// <param name="fqdn">The entry name of the device as an FQDN, Ex.: "printer1.subdomain.example"</param>
        /// <param name="deviceSerialNumber">Serial number as reported by the device lcd, ews, id plate, or returned from a SNMP query.</param>
        /// <returns>The reported device value and, when not in production telemetry mode, a plaintext description of it.</returns>
        public static (string, string) GetPrinterIDTelemetryPropertyValue(string deviceIpOrHostName, string fqdn = null, string deviceSerialNumber = null)
        {
            string reportedDevice = "";
            string description = "";
            string xTelemetryMode = Environment.GetEnvironmentVariable("xTelemetryMode");
            bool inDebugMode = false;

            // Plaintext descriptions are produced only when xTelemetryMode is set to something
            // other than "Prod"; this comparison is case-sensitive, unlike the one in
            // GetInstrumentationKey.
            if (!string.IsNullOrEmpty(xTelemetryMode) && xTelemetryMode != "Prod")
            {
                inDebugMode = true;
            }

            // With neither FQDN nor serial number, only the address or host name is hashed; a null
            // deviceIpOrHostName here reaches the hash and, in debug mode, the Split below.
            if ((string.IsNullOrEmpty(fqdn)) &&
                (string.IsNullOrEmpty(deviceSerialNumber)))
            {
                reportedDevice = $@"ADDR:{GeneralUtility.GetCaseInsensitiveBase64EncodedHash(deviceIpOrHostName)}";

                if (inDebugMode)
                {
                    bool isIpAddress = true;

                    // IPv4: four dot-separated all-digit tokens; IPv6: more than two colons.
                    string[] tokens = deviceIpOrHostName.Split(new char[] { '.' });

                    if (tokens.Length == 4)
                    {
                        foreach (string onetoken in tokens)
                        {
                            if (!onetoken.All(char.IsDigit))
                            {
                                isIpAddress = false;
                                break;
                            }
                        }
                    }
                    else if (tokens.Length != 4)
                    {
                        int colons = 0;
                        isIpAddress = false;

                        for (int idx = 0; idx < deviceIpOrHostName.Length; idx++)
                        {
                            if (deviceIpOrHostName[idx] == ':')
                            {
                                colons++;
                            }
                            if (colons > 2)
                            {
                                isIpAddress = true;
                                break;
                            }
                        }
                    }

                    if (isIpAddress)
                    {
                        description = $@"IP address: {deviceIpOrHostName}";
                    }
                    else
                    {
                        description = $@"Hostname: {deviceIpOrHostName}";
                    }
                }
            }
            else
            {
                var dots = 0;
                // Counts dots in the FQDN; a null fqdn counts as zero dots.
                for (int i = 0, l = fqdn?.Length ?? 0; i < l; i++) if (fqdn[i] == '.') dots++;
                // A name with at least four dots is taken as specific enough and wins over the
                // serial number; with fewer dots, a serial number is preferred when one is given.
                if (dots >= 4 || string.IsNullOrEmpty(deviceSerialNumber))
                {
                    // The FQDN is lower-cased before hashing so that names differing only in case
                    // map to the same id.
                    reportedDevice = $@"NAME:{GeneralUtility.GetCaseInsensitiveBase64EncodedHash(fqdn.ToLower(System.Globalization.CultureInfo.InvariantCulture))}";

                    if (inDebugMode)
                    {
                        description = $@"Hostname: {fqdn}";
                    }
                }
                else
                {
                    // whereas a serial number by itself is not likely to be a globally unique string without additional context
                    reportedDevice = $@"NUM:{GeneralUtility.GetCaseInsensitiveBase64EncodedHash(deviceSerialNumber)}";

                    if (inDebugMode)
                    {
                        description = $@"Serial Number: {deviceSerialNumber}";
                    }
                }
            }
            return (reportedDevice, description);
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool IsWow64Process2(IntPtr process, out ushort processMachine, out ushort nativeMachine);

        /// <summary>
        /// Machine types returned by IsWow64Process2 (Minimum supported client: Windows 10, version 1709).
        /// </summary>
        public const UInt16 IMAGE_FILE_MACHINE_I386 = 0x14c;
        public const UInt16 IMAGE_FILE_MACHINE_AMD64 = 0x8664;
        public const UInt16 IMAGE_FILE_MACHINE_ARM64 = 0xAA64;

        /// <summary>
        /// Returns the native machine type of the OS, one of the IMAGE_FILE_MACHINE_* values.
        /// </summary>
        /// <returns></returns>
        public static ushort GetNativeOsArchitecture()
        {
            var process = Process.GetCurrentProcess().Handle;

            ushort processMachine = 0;
            ushort nativeMachine = 0;
            // The return value is ignored; if the call fails, nativeMachine stays 0, which matches
            // no IMAGE_FILE_MACHINE_* constant.
            IsWow64Process2(process, out processMachine, out nativeMachine);

            return nativeMachine;
        }
    }
}
