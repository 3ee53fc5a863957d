using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace VoyagerDesktopUtilities.TelemetryUtility
{
    /// <summary>
    /// Guesses, for telemetry, which client application printed a job and on which OS edition.
    /// </summary>
    public static class PsaTelemetryUtility
    {
        public const string UnknownApplication = "unknown-application";

        // Creator names of the Office applications, with their executables and document extensions
        private static readonly (string creatorName, string exeName, string[] extensions)[] _officeApps =
        {
            ("Microsoft Word", "WINWORD.EXE", new[] { ".doc", ".docx", ".docm", ".dot", ".dotx", ".rtf" }),
            ("Microsoft Excel", "EXCEL.EXE", new[] { ".xls", ".xlsx", ".xlsm", ".xlsb", ".xlt", ".xltx", ".csv" }),
            ("Microsoft PowerPoint", "POWERPNT.EXE", new[] { ".ppt", ".pptx", ".pptm", ".pps", ".ppsx", ".pot", ".potx" }),
            ("Microsoft Outlook", "OUTLOOK.EXE", new[] { ".msg", ".eml" }),
            ("Microsoft Visio", "VISIO.EXE", new[] { ".vsd", ".vsdx", ".vsdm" }),
            ("Microsoft Publisher", "MSPUB.EXE", new[] { ".pub" }),
            ("Microsoft OneNote", "ONENOTE.EXE", new[] { ".one" }),
            ("Microsoft Access", "MSACCESS.EXE", new[] { ".mdb", ".accdb" }),
        };

        [DllImport("user32.dll")]
        private static extern IntPtr GetForegroundWindow();

        [DllImport("user32.dll")]
        private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint processId);

        /// <summary>
        /// The Office application that a job title names ("Microsoft Word - Report.docx") or whose
        /// document extension it ends with; "" when none is recognized.
        /// </summary>
        public static string GuessCreatorNamePdlFromDocumentName(string documentName)
        {
            string title = (documentName ?? "").Trim();
            string extension = Path.GetExtension(title.Split(Path.GetInvalidPathChars()).Last()).ToLowerInvariant();
            foreach (var app in _officeApps)
            {
                if (title.StartsWith(app.creatorName, StringComparison.OrdinalIgnoreCase) || app.extensions.Contains(extension))
                {
                    return app.creatorName;
                }
            }
            return "";
        }

        /// <summary>
        /// The executable registered under App Paths (32-bit registry view) for an Office
        /// application's creator name; "" when it is not installed.
        /// </summary>
        public static string LookUp32BitMsOfficeAppFilespecFromCreatorNamePdl(string creatorNamePdl)
        {
            var app = _officeApps.FirstOrDefault(a => a.creatorName.Equals(creatorNamePdl, StringComparison.OrdinalIgnoreCase));
            if (app.exeName == null)
            {
                return "";
            }
            using (RegistryKey localMachineKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
            using (RegistryKey appPathKey = localMachineKey.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\" + app.exeName))
            {
                return (appPathKey?.GetValue("") as string) ?? "";
            }
        }

        /// <summary>
        /// The executable of the process that owns the foreground window; "" when the desktop
        /// can't tell.
        /// </summary>
        public static string GuessClientAppFilespecFromForegroundWindow()
        {
            try
            {
                IntPtr hWnd = GetForegroundWindow();
                if (hWnd == IntPtr.Zero || GetWindowThreadProcessId(hWnd, out uint processId) == 0)
                {
                    return "";
                }
                using Process process = Process.GetProcessById((int)processId);
                return process.MainModule.FileName ?? "";
            }
            catch (Exception)
            {
                return "";
            }
        }

        /// <summary>
        /// The first filespec that can be used: the Office application's, then the foreground
        /// window's; else UnknownApplication.
        /// </summary>
        public static string FindClientAppFilespecByReverseEngineering(string pdlGuessFromJobTitle, string guessedMicrosoftOfficeAppFilespec, string guessedClientAppFilespecFromForegroundWindow)
        {
            if (!string.IsNullOrEmpty(guessedMicrosoftOfficeAppFilespec))
            {
                return guessedMicrosoftOfficeAppFilespec;
            }
            if (!string.IsNullOrEmpty(guessedClientAppFilespecFromForegroundWindow))
            {
                return guessedClientAppFilespecFromForegroundWindow;
            }
            return UnknownApplication;
        }

        /// <summary>
        /// "MicrosoftOffice" for an Office executable, "Unknown" for an unknown application, else
        /// "Desktop".
        /// </summary>
        public static string FindClientAppType(string clientAppFilespec)
        {
            if (string.IsNullOrEmpty(clientAppFilespec) || clientAppFilespec == UnknownApplication)
            {
                return "Unknown";
            }
            string exeName = Path.GetFileName(clientAppFilespec);
            return _officeApps.Any(a => a.exeName.Equals(exeName, StringComparison.OrdinalIgnoreCase)) ? "MicrosoftOffice" : "Desktop";
        }

        /// <summary>
        /// The OS edition from the registry, else the OS version string.
        /// </summary>
        public static string GetClientOSEdition()
        {
            using (RegistryKey currentVersionKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
            {
                string edition = currentVersionKey?.GetValue("EditionID") as string;
                return string.IsNullOrEmpty(edition) ? Environment.OSVersion.VersionString : edition;
            }
        }
    }
}
