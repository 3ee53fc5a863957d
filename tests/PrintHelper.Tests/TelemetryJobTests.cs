/*
 * Tests the telemetry jobs and checks. These cover the mode and stable IDs, the FQDN lookup,
 * client-app detection, the opt-out registry value, and whether a failure trace reaches a local
 * TraceCollector. Tests that change an environment variable clear it in finally. Registry and
 * app-data changes are scoped by AppDataFolder or SavedRegistryValue.
 */
using System;
using System.IO;
using Microsoft.Win32;
using Obrefen.Printers.Extensions.Common.Utility;
using Xunit;

namespace PrintHelper.Tests
{
    public class TelemetryJobTests
    {
        [Fact]
        public void DeviceAndUserIdsAreGuidsThatStayTheSame()
        {
            // The job reports the mode taken from this environment variable.
            Environment.SetEnvironmentVariable("xTelemetryMode", "Test");
            try
            {
                var first = Jobs.Run("GetTelemetryModeDeviceIdAndUserId");
                var second = Jobs.Run("GetTelemetryModeDeviceIdAndUserId");

                Assert.Equal("Test", first.GetReturnVariableValueByName("xTelemetryMode"));
                Assert.True(Guid.TryParse((string)first.GetReturnVariableValueByName("Device_Id"), out _));
                Assert.True(Guid.TryParse((string)first.GetReturnVariableValueByName("User_Id"), out _));
                // Device and user IDs must parse as GUIDs and differ from each other. A second run
                // must give the same pair, so the first run has to store them somewhere the second
                // can read.
                Assert.NotEqual(first.GetReturnVariableValueByName("Device_Id"), first.GetReturnVariableValueByName("User_Id"));
                Assert.Equal(first.GetReturnVariableValueByName("Device_Id"), second.GetReturnVariableValueByName("Device_Id"));
                Assert.Equal(first.GetReturnVariableValueByName("User_Id"), second.GetReturnVariableValueByName("User_Id"));
            }
            finally
            {
                Environment.SetEnvironmentVariable("xTelemetryMode", null);
            }
        }

        [Fact]
        public void TheFqdnIsLookedUpOnlyInDevOrTestModeAndOnlyWhenItResolves()
        {
            // The FQDN is returned only in Dev or Test mode for a host that resolves, as
            // "localhost." with its trailing dot. No mode, Prod mode, an unresolvable name or a
            // missing host each give "".
            Assert.Equal("localhost.", Jobs.Run("UpdateFQDNTelemetryPropertyValueCache", ("IpOrHostName", "localhost"), ("XtelemetryMode", "Dev")).GetReturnVariableValueByName("Fqdn"));
            Assert.Equal("", Jobs.Run("UpdateFQDNTelemetryPropertyValueCache", ("IpOrHostName", "localhost")).GetReturnVariableValueByName("Fqdn"));
            Assert.Equal("", Jobs.Run("UpdateFQDNTelemetryPropertyValueCache", ("IpOrHostName", "localhost"), ("XtelemetryMode", "Prod")).GetReturnVariableValueByName("Fqdn"));
            Assert.Equal("", Jobs.Run("UpdateFQDNTelemetryPropertyValueCache", ("IpOrHostName", "no-such-host.invalid"), ("XtelemetryMode", "Test")).GetReturnVariableValueByName("Fqdn"));
            Assert.Equal("", Jobs.Run("UpdateFQDNTelemetryPropertyValueCache", ("XtelemetryMode", "Dev")).GetReturnVariableValueByName("Fqdn"));
        }

        [Fact]
        public void TheClientAppIsTheOfficeAppThatTheTitleNamesElseThisPackage()
        {
            using (var appData = new AppDataFolder())
            {
                string word = appData.File("WINWORD.EXE");
                // This test assembly is copied in as WINWORD.EXE, so the version reported for that
                // file is the copy's version, 1.0.0.1.
                File.Copy(typeof(AppServiceMethods).Assembly.Location, word);
                var package = Windows.ApplicationModel.Package.Current.Id;

                // The App Paths entry is written in the 32-bit view of HKLM. Its default value
                // points at the copy, which is how the job finds the file named by the job title.
                using (var appPath = new SavedRegistryValue(RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32), @"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\WINWORD.EXE", ""))
                {
                    appPath.Key.SetValue("", word);
                    // The job title starts with the app's name and the source process is
                    // splwow64.exe, so the client is taken from the title, with type
                    // MicrosoftOffice and the App Paths file.
                    var office = Jobs.Run("UpdateAccessRestrictedTelemetryPropertyValueCache", ("JobTitle", "Microsoft Word - Report.docx"), ("IpOrHostName", "localhost"), ("SrcAppName", "splwow64.exe"));
                    // When the source process is this package's own executable, the version is the
                    // package version, formatted as Major.Minor.Build.Revision.
                    var own = Jobs.Run("UpdateAccessRestrictedTelemetryPropertyValueCache", ("JobTitle", "untitled"), ("IpOrHostName", "localhost"), ("SrcAppName", package.Name + ".exe"));

                    Assert.Equal((word, "1.0.0.1", "MicrosoftOffice"), ((string)office.GetReturnVariableValueByName("ClientAppFilespec"),
                        (string)office.GetReturnVariableValueByName("ClientAppVersion"), (string)office.GetReturnVariableValueByName("ClientAppType")));
                    Assert.False(string.IsNullOrEmpty((string)office.GetReturnVariableValueByName("ClientOSEdition")));
                    Assert.Equal($"{package.Version.Major}.{package.Version.Minor}.{package.Version.Build}.{package.Version.Revision}", own.GetReturnVariableValueByName("ClientAppVersion"));
                }
            }
        }

        [Fact]
        public void OnlyTheOptOutValueOffStopsTelemetry()
        {
            using (new AppDataFolder())
            using (RegistryKey optOut = Registry.CurrentUser.CreateSubKey(AppDataFolder.OptOutKey))
            {
                // The key exists but has no value yet, and telemetry is still reported as not
                // allowed. "OFF" also blocks it, while "no" allows it.
                Assert.False(TelemetryUtility.IsTelemetryAllowedAtAll);
                optOut.SetValue("ShareDiagnosticDataUser", "OFF");
                Assert.False(TelemetryUtility.IsTelemetryAllowedAtAll);
                optOut.SetValue("ShareDiagnosticDataUser", "no");
                Assert.True(TelemetryUtility.IsTelemetryAllowedAtAll);
            }
        }

        [Fact]
        public void TheTraceOfAFailedConnectReachesTheCollectorUnlessTheUserOptedOut()
        {
            using (new AppDataFolder())
            using (var collector = new TraceCollector())
            {
                // A timeout of 10 is stored first. Both runs start the helper with no pipe server,
                // so the connect fails.
                Windows.Storage.ApplicationData.Current.LocalSettings.Values["PrintHelperAdaptiveTimeout"] = 10;

                // The first run happens before the opt-out value is set to "on", so no trace may
                // arrive. Its count is taken right after the helper exits.
                int optedOutExitCode = collector.RunHelperWithNoPipe(7);
                int tracesWhenOptedOut = collector.Traces.Count;
                using (RegistryKey optOut = Registry.CurrentUser.CreateSubKey(AppDataFolder.OptOutKey))
                {
                    optOut.SetValue("ShareDiagnosticDataUser", "on");
                }
                int exitCode = collector.RunHelperWithNoPipe(7);

                Assert.Equal((0, 0, 0), (optedOutExitCode, exitCode, tracesWhenOptedOut));
                // After opting in, exactly one item arrives. It carries the #201 exception message
                // and the instance number passed on the command line.
                string trace = Assert.Single(collector.Traces);
                Assert.Contains("\"message\":\"[#201] Exception Message=", trace);
                Assert.Contains("InstanceNumber=7", trace);
            }
        }
    }
}
