/*
 * Managed code forwards log messages, indent changes and assertion queries to exports of a native
 * helper library, whose path comes from BuildTimeData.sPrintHelperUtilitiesDll. Each public static
 * method opens the library through UnmanagedLibrary in a using block, looks up one export by name
 * as a typed delegate, calls it if it was found, and releases the library before returning. No
 * handle or delegate is kept between calls. For the log methods, the compiler fills in the
 * caller's line, member and file through caller-info attributes. LoggingIndentScopeLifetime pairs
 * one indent increase with one decrease around a using scope.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.Samples.Printing.PrinterExtension;
using System.Runtime.CompilerServices;

namespace BrabeVik.PrintHelper
{
    /// <summary>
    /// Ties the native log indent to a scope: construction raises the indent once and Dispose
    /// lowers it once. Each instance therefore needs exactly one Dispose, normally through a using
    /// block, or later output stays indented.
    /// </summary>
    public class LoggingIndentScopeLifetime : IDisposable
    {
        public LoggingIndentScopeLifetime()
        {
            Logging.LogIncreaseIndent();
        }
        public void Dispose()
        {
            Logging.LogDecreaseIndent();
        }
    }

    /// <summary>
    /// Each method here is a thin bridge to one native export. When GetUnmanagedFunction yields
    /// null, the method does nothing, so the logging calls never return a value or report a failure
    /// to the caller.
    /// </summary>
    public class Logging
    {
        /// <summary>
        /// Each string is marshaled as a null-terminated ANSI string. The parameter order (message,
        /// line, file path, member name) must match the native export, and it differs from the
        /// order of the managed Log methods' parameters. The other message delegates share this
        /// shape but are bound to different exports.
        /// </summary>
        private delegate void XLog1Delegate(
            [In
            ][MarshalAs(UnmanagedType.LPStr)] string sMessage,
            [In] int callingLineNumber,
            [In][MarshalAs(UnmanagedType.LPStr)] string sSourceFilePath,
            [In][MarshalAs(UnmanagedType.LPStr)] string sCallingMethodName);

        private delegate void XLog2Delegate(
            [In
            ][MarshalAs(UnmanagedType.LPStr)] string sMessage,
            [In] int callingLineNumber,
            [In][MarshalAs(UnmanagedType.LPStr)] string sSourceFilePath,
            [In][MarshalAs(UnmanagedType.LPStr)] string sCallingMethodName);

        private delegate void XLog3Delegate(
            [In
            ][MarshalAs(UnmanagedType.LPStr)] string sMessage,
            [In] int callingLineNumber,
            [In][MarshalAs(UnmanagedType.LPStr)] string sSourceFilePath,
            [In][MarshalAs(UnmanagedType.LPStr)] string sCallingMethodName);

        private delegate void XLog4Delegate(
            [In
            ][MarshalAs(UnmanagedType.LPStr)] string sMessage,
            [In] int callingLineNumber,
            [In][MarshalAs(UnmanagedType.LPStr)] string sSourceFilePath,
            [In][MarshalAs(UnmanagedType.LPStr)] string sCallingMethodName);

        private delegate void XLogErrDelegate(
            [In
            ][MarshalAs(UnmanagedType.LPStr)] string sMessage,
            [In] int callingLineNumber,
            [In][MarshalAs(UnmanagedType.LPStr)] string sSourceFilePath,
            [In][MarshalAs(UnmanagedType.LPStr)] string sCallingMethodName);

        private delegate void XLogFlow1Delegate(
            [In
            ][MarshalAs(UnmanagedType.LPStr)] string sMessage,
            [In] int callingLineNumber,
            [In][MarshalAs(UnmanagedType.LPStr)] string sSourceFilePath,
            [In][MarshalAs(UnmanagedType.LPStr)] string sCallingMethodName);

        private delegate void XLogFlow2Delegate(
            [In
            ][MarshalAs(UnmanagedType.LPStr)] string sMessage,
            [In] int callingLineNumber,
            [In][MarshalAs(UnmanagedType.LPStr)] string sSourceFilePath,
            [In][MarshalAs(UnmanagedType.LPStr)] string sCallingMethodName);

        private delegate void XLogFlow3Delegate(
            [In
            ][MarshalAs(UnmanagedType.LPStr)] string sMessage,
            [In] int callingLineNumber,
            [In][MarshalAs(UnmanagedType.LPStr)] string sSourceFilePath,
            [In][MarshalAs(UnmanagedType.LPStr)] string sCallingMethodName);

        /// <summary>
        /// The indent exports take no arguments and return nothing, so their delegates need no
        /// marshaling attributes.
        /// </summary>
        private delegate void XLogIncreaseIndentDelegate();

        private delegate void XLogDecreaseIndentDelegate();

        /// <summary>
        /// Callers are meant to leave the three optional parameters out. The compiler then supplies
        /// the caller's line, member name and source path, for example 42, "Main" and the full path
        /// of Program.cs. Passing them explicitly overrides those values.
        /// </summary>
        public static void Log1(string sMessage,
            [CallerLineNumber] int iCallingLineNumber = 0, [CallerMemberName] string sCallingMethodName = "", [CallerFilePath] string sSourceFilePath = "")
        {
            // The library is loaded and released on every call, so each log line pays that cost.
            // The delegate is used only inside the using block that owns the library.
            using (UnmanagedLibrary unmanagedLibrary = new UnmanagedLibrary(
                BuildTimeData.sPrintHelperUtilitiesDll, bDebug: true))
            {
                // The export is found by name, so this string must stay identical to the name
                // exported by the native library.
                XLog1Delegate XLog1 = unmanagedLibrary.GetUnmanagedFunction<XLog1Delegate>(
                    "XLog1ExternImpl");

                // A null delegate means the export was not resolved, and the message is then
                // dropped without any error.
                if (XLog1 != null)
                {
                    // The arguments are reordered here to the delegate's order, with the file path
                    // passed before the member name.
                    XLog1(sMessage, iCallingLineNumber, sSourceFilePath, sCallingMethodName);
                }
            }
        }
        public static void Log2(string sMessage,
            [CallerLineNumber] int iCallingLineNumber = 0, [CallerMemberName] string sCallingMethodName = "", [CallerFilePath] string sSourceFilePath = "")
        {
            using (UnmanagedLibrary unmanagedLibrary = new UnmanagedLibrary(
                BuildTimeData.sPrintHelperUtilitiesDll, bDebug: true))
            {
                XLog2Delegate XLog2 = unmanagedLibrary.GetUnmanagedFunction<XLog2Delegate>(
                    "XLog2ExternImpl");

                if (XLog2 != null)
                {
                    XLog2(sMessage, iCallingLineNumber, sSourceFilePath, sCallingMethodName);
                }
            }
        }
        public static void Log3(string sMessage,
            [CallerLineNumber] int iCallingLineNumber = 0, [CallerMemberName] string sCallingMethodName = "", [CallerFilePath] string sSourceFilePath = "")
        {
            using (UnmanagedLibrary unmanagedLibrary = new UnmanagedLibrary(
                BuildTimeData.sPrintHelperUtilitiesDll, bDebug: true))
            {
                XLog3Delegate XLog3 = unmanagedLibrary.GetUnmanagedFunction<XLog3Delegate>(
                    "XLog3ExternImpl");

                if (XLog3 != null)
                {
                    XLog3(sMessage, iCallingLineNumber, sSourceFilePath, sCallingMethodName);
                }
            }
        }
        public static void Log4(string sMessage,
            [CallerLineNumber] int iCallingLineNumber = 0, [CallerMemberName] string sCallingMethodName = "", [CallerFilePath] string sSourceFilePath = "")
        {
            using (UnmanagedLibrary unmanagedLibrary = new UnmanagedLibrary(
                BuildTimeData.sPrintHelperUtilitiesDll, bDebug: true))
            {
                XLog4Delegate XLog4 = unmanagedLibrary.GetUnmanagedFunction<XLog4Delegate>(
                    "XLog4ExternImpl");

                if (XLog4 != null)
                {
                    XLog4(sMessage, iCallingLineNumber, sSourceFilePath, sCallingMethodName);
                }
            }
        }
        /// <summary>
        /// This method binds to XLogErrorExternImpl, so its export name does not follow the
        /// Log-method-name pattern used by the other levels.
        /// </summary>
        public static void LogErr(string sMessage,
            [CallerLineNumber] int iCallingLineNumber = 0, [CallerMemberName] string sCallingMethodName = "", [CallerFilePath] string sSourceFilePath = "")
        {
            using (UnmanagedLibrary unmanagedLibrary = new UnmanagedLibrary(
                BuildTimeData.sPrintHelperUtilitiesDll, bDebug: true))
            {
                XLogErrDelegate XLogErr = unmanagedLibrary.GetUnmanagedFunction<XLogErrDelegate>(
                    "XLogErrorExternImpl");

                if (XLogErr != null)
                {
                    XLogErr(sMessage, iCallingLineNumber, sSourceFilePath, sCallingMethodName);
                }
            }
        }
        public static void LogFlow1(string sMessage,
            [CallerLineNumber] int iCallingLineNumber = 0, [CallerMemberName] string sCallingMethodName = "", [CallerFilePath] string sSourceFilePath = "")
        {
            using (UnmanagedLibrary unmanagedLibrary = new UnmanagedLibrary(
                BuildTimeData.sPrintHelperUtilitiesDll, bDebug: true))
            {
                XLogFlow1Delegate XLogFlow1 = unmanagedLibrary.GetUnmanagedFunction<XLogFlow1Delegate>(
                    "XLogFlow1ExternImpl");

                if (XLogFlow1 != null)
                {
                    XLogFlow1(sMessage, iCallingLineNumber, sSourceFilePath, sCallingMethodName);
                }
            }
        }
        public static void LogFlow2(string sMessage,
            [CallerLineNumber] int iCallingLineNumber = 0, [CallerMemberName] string sCallingMethodName = "", [CallerFilePath] string sSourceFilePath = "")
        {
            using (UnmanagedLibrary unmanagedLibrary = new UnmanagedLibrary(
                BuildTimeData.sPrintHelperUtilitiesDll, bDebug: true))
            {
                XLogFlow2Delegate XLogFlow2 = unmanagedLibrary.GetUnmanagedFunction<XLogFlow2Delegate>(
                    "XLogFlow2ExternImpl");

                if (XLogFlow2 != null)
                {
                    XLogFlow2(sMessage, iCallingLineNumber, sSourceFilePath, sCallingMethodName);
                }
            }
        }
        public static void LogFlow3(string sMessage,
            [CallerLineNumber] int iCallingLineNumber = 0, [CallerMemberName] string sCallingMethodName = "", [CallerFilePath] string sSourceFilePath = "")
        {
            using (UnmanagedLibrary unmanagedLibrary = new UnmanagedLibrary(
                BuildTimeData.sPrintHelperUtilitiesDll, bDebug: true))
            {
                XLogFlow3Delegate XLogFlow3 = unmanagedLibrary.GetUnmanagedFunction<XLogFlow3Delegate>(
                    "XLogFlow3ExternImpl");

                if (XLogFlow3 != null)
                {
                    XLogFlow3(sMessage, iCallingLineNumber, sSourceFilePath, sCallingMethodName);
                }
            }
        }
        /// <summary>
        /// Returns a scope object that has already raised the indent; disposing it lowers the
        /// indent again.
        /// </summary>
        public static LoggingIndentScopeLifetime LogIndentForScope()
        {
            return new LoggingIndentScopeLifetime();
        }
        public static void LogIncreaseIndent()
        {
            using (UnmanagedLibrary unmanagedLibrary = new UnmanagedLibrary(
                BuildTimeData.sPrintHelperUtilitiesDll, bDebug: true))
            {
                // The indent export names use a lowercase "l" (Xlog...) and an Impl suffix without
                // Extern, unlike the message exports, and must be kept exactly as written.
                XLogIncreaseIndentDelegate XLogIncreaseIndent =
                    unmanagedLibrary.GetUnmanagedFunction<XLogIncreaseIndentDelegate>(
                    "XlogIncreaseIndentImpl");

                if (XLogIncreaseIndent != null)
                {
                    XLogIncreaseIndent();
                }
            }
        }
        public static void LogDecreaseIndent()
        {
            using (UnmanagedLibrary unmanagedLibrary = new UnmanagedLibrary(
                BuildTimeData.sPrintHelperUtilitiesDll, bDebug: true))
            {
                XLogDecreaseIndentDelegate XLogDecreaseIndent =
                    unmanagedLibrary.GetUnmanagedFunction<XLogDecreaseIndentDelegate>(
                    "XlogDecreaseIndentImpl");

                if (XLogDecreaseIndent != null)
                {
                    XLogDecreaseIndent();
                }
            }
        }
    }
    /// <summary>
    /// Bridges assertion handling to the native library, which reports whether the assertion
    /// facility is enabled and chooses the action for a failed assertion.
    /// </summary>
    public class PrintHelperLowLevelUtilities
    {
        /// <summary>
        /// The native result is returned directly as AssertionActionEnumWRT, so the enum's
        /// underlying values must match the native ones. The assertion type crosses as a plain int,
        /// and the bool is marshaled with the default Win32 BOOL layout.
        /// </summary>
        private delegate AssertionActionEnumWRT DetermineActionForFailedAssertionDelegate(
            [In][MarshalAs(UnmanagedType.LPStr)] string sManagedCodeCondition,
            [In][MarshalAs(UnmanagedType.LPStr)] string sMessage,
            [In] int eAssertionType,
            [In] bool fDisplayLastError,
            [In] int iSourceLineNumber,
            [In][MarshalAs(UnmanagedType.LPStr)] string sMemberName,
            [In][MarshalAs(UnmanagedType.LPStr)] string sSourceFilePath);

        private delegate bool IsAssertionFacilityEnabledDelegate();
       
        public static bool IsAssertionFacilityEnabled()
        {
            using (UnmanagedLibrary unmanagedLibrary = new UnmanagedLibrary(
                BuildTimeData.sPrintHelperUtilitiesDll, bDebug: true))
            {
                IsAssertionFacilityEnabledDelegate IsAssertionFacilityEnabled =
                    unmanagedLibrary.GetUnmanagedFunction<IsAssertionFacilityEnabledDelegate>(
                    "IsAssertionFacilityEnabledExternImpl");

                if (IsAssertionFacilityEnabled != null)
                {
                    return IsAssertionFacilityEnabled();
                }
            }
            // Reached when the export is not resolved, in which case the facility is reported as
            // disabled.
            return false;
        }
        public static AssertionActionEnumWRT DetermineActionForFailedAssertion(
            string sManagedCodeCondition,
            string sMessage,
            AssertionTypeEnumWRT eAssertionType,
            int iSourceLineNumber,
            string sMemberName,
            string sSourceFilePath)
        {
            // This is the default when the export is not resolved: the failed assertion is ignored
            // and execution continues.
            AssertionActionEnumWRT eAssertionAction =
                AssertionActionEnumWRT.IGNORE_AND_CONTINUE;

            using (UnmanagedLibrary unmanagedLibrary = new UnmanagedLibrary(
                BuildTimeData.sPrintHelperUtilitiesDll, bDebug: true))
            {
                DetermineActionForFailedAssertionDelegate
                    DetermineActionForFailedAssertion =
                    unmanagedLibrary.GetUnmanagedFunction<DetermineActionForFailedAssertionDelegate>(
                    "DetermineActionForFailedAssertionExternImpl");

                if (DetermineActionForFailedAssertion != null)
                {
                    // The enum is cast to int to match the delegate, and fDisplayLastError is
                    // always passed as false from managed callers.
                    eAssertionAction =
                        DetermineActionForFailedAssertion(
                            sManagedCodeCondition,
                            sMessage,
                            (int)eAssertionType,
                            false,
                            iSourceLineNumber,
                            sMemberName,
                            sSourceFilePath
                        );
                }
            }

            // Holds either the native decision or the IGNORE_AND_CONTINUE default.
            return eAssertionAction;
        }
       
    }
}
