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
            Environment.SetEnvironmentVariable("xTelemetryMode", "Test");
            try
            {
                var first = Jobs.Run("GetTelemetryModeDeviceIdAndUserId");
                var second = Jobs.Run("GetTelemetryModeDeviceIdAndUserId");

                Assert.Equal("Test", first.GetReturnVariableValueByName("xTelemetryMode"));
                Assert.True(Guid.TryParse((string)first.GetReturnVariableValueByName("Device_Id"), out _));
                Assert.True(Guid.TryParse((string)first.GetReturnVariableValueByName("User_Id"), out _));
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
            Assert.Equal("localhost.", Jobs.Run("UpdateFQDNTelemetryPropertyValueCache", ("IpOrHostName", "localhost"), ("XtelemetryMode", "Dev")).GetReturnVariableValueByName("Fqdn"));
            Assert.Equal("", Jobs.Run("UpdateFQDNTelemetryPropertyValueCache", ("IpOrHostName", "localhost")).GetReturnVariableValueByName("Fqdn"));
            Assert.Equal("", Jobs.Run("UpdateFQDNTelemetryPropertyValueCache", ("IpOrHostName", "localhost"), ("XtelemetryMode", "Prod")).GetReturnVariableValueByName("Fqdn"));
            Assert.Equal("", Jobs.Run("UpdateFQDNTelemetryPropertyValueCache", ("IpOrHostName", "no-such-host.invalid"), ("XtelemetryMode", "Test")).GetReturnVariableValueByName("Fqdn"));
        }

        [Fact]
        public void TheClientAppIsTheOfficeAppThatTheTitleNamesElseThisPackage()
        {
            using (var appData = new AppDataFolder())
            {
                string word = appData.File("WINWORD.EXE");
                File.Copy(typeof(AppServiceMethods).Assembly.Location, word);
                using (RegistryKey appPath = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32).CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\WINWORD.EXE"))
                {
                    appPath.SetValue("", word);
                }
                var package = Windows.ApplicationModel.Package.Current.Id;

                try
                {
                    var office = Jobs.Run("UpdateAccessRestrictedTelemetryPropertyValueCache", ("JobTitle", "Microsoft Word - Report.docx"), ("IpOrHostName", "localhost"), ("SrcAppName", "splwow64.exe"));
                    var own = Jobs.Run("UpdateAccessRestrictedTelemetryPropertyValueCache", ("JobTitle", "untitled"), ("IpOrHostName", "localhost"), ("SrcAppName", package.Name + ".exe"));

                    Assert.Equal((word, "1.0.0.1", "MicrosoftOffice"), ((string)office.GetReturnVariableValueByName("ClientAppFilespec"),
                        (string)office.GetReturnVariableValueByName("ClientAppVersion"), (string)office.GetReturnVariableValueByName("ClientAppType")));
                    Assert.False(string.IsNullOrEmpty((string)office.GetReturnVariableValueByName("ClientOSEdition")));
                    Assert.Equal($"{package.Version.Major}.{package.Version.Minor}.{package.Version.Build}.{package.Version.Revision}", own.GetReturnVariableValueByName("ClientAppVersion"));
                }
                finally
                {
                    RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32).DeleteSubKeyTree(@"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\WINWORD.EXE");
                }
            }
        }

        [Fact]
        public void OnlyTheOptOutValueOffStopsTelemetry()
        {
            using (new AppDataFolder())
            using (RegistryKey optOut = Registry.CurrentUser.CreateSubKey(@"Software\Classes\Local Settings\Printers\PropertyBags\Manufacturers\Obrefen"))
            {
                Assert.False(TelemetryUtility.IsTelemetryAllowedAtAll);
                TelemetryUtility.TrackTraceIfAllowed(999, new InvalidOperationException("not sent"));

                optOut.SetValue("ShareDiagnosticDataUser", "OFF");
                Assert.False(TelemetryUtility.IsTelemetryAllowedAtAll);
                optOut.SetValue("ShareDiagnosticDataUser", "no");
                Assert.True(TelemetryUtility.IsTelemetryAllowedAtAll);
                optOut.SetValue("ShareDiagnosticDataUser", "off");
            }
        }
    }
}
