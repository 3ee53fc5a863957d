/*
 * Reports the OS name, architecture, build number and user name as strings for the native
 * utilities and telemetry.
 */
using System;
using System.Runtime.InteropServices;
using Obrefen.Printers.Extensions.Common.Utility;

namespace ObrefenPrinterExtensionAdditionsWRT
{
    /// <summary>
    /// The running operating system and user, as the native utilities and telemetry report them.
    /// </summary>
    public static class OperatingSystem
    {
        public static string GetCurrentOSNameForLowLevelUtilitiesAndTelemetry()
        {
            // VersionString combines the platform name with the version number.
            return Environment.OSVersion.VersionString;
        }

        public static string GetOsArchitectureName()
        {
            // The three common architectures get fixed spellings; any other value, such as Arm,
            // falls back to the enum's own name.
            switch (RuntimeInformation.OSArchitecture)
            {
                case Architecture.X86:
                    return "x86";
                case Architecture.X64:
                    return "x64";
                case Architecture.Arm64:
                    return "ARM64";
                default:
                    return RuntimeInformation.OSArchitecture.ToString();
            }
        }

        public static string BuildNumber
        {
            // The build number comes from TelemetryUtility and is returned in its string form.
            get { return TelemetryUtility.GetOsVersionBuildNumber().ToString(); }
        }

        public static string GetCurrentUserNameForLowLevelUtilitiesAndTelemetry()
        {
            return Environment.UserName;
        }
    }
}
