using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.Contracts;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Threading.Tasks;
using Microsoft.Win32;
using BrabeVik.PrintHelper;
using ObrefenPrinterExtensionAdditionsWRT;

namespace Obrefen.Printers.Extensions.Common.Utility
{
    /// <summary>
    /// Provides access to various diagnostic services (primarily setting and viewing breakpoints) similar to those that were afforded under the CrossPlatorm System.
    /// This class is created as part of a strategy to minimize the impact upon ongoing Platform Transition build/deployment processes and to facilitate active development and testing; all of these concerns and objectives are best served with the retention and use similar diagnostic practices and behaviors.
    /// </summary>
    static class ObrefenDebug
    {
        [DllImport("kernel32.dll", EntryPoint = "FormatMessage", SetLastError = true)]
        public static extern uint FormatMessage(uint dwFlags, IntPtr lpSource, uint dwMessageId, uint dwLanguageId, ref string lpBuffer, uint nSize, IntPtr pArguments);


        public static void OnContractFailed(Object sender, ContractFailedEventArgs eventArgs)
        {

            ObrefenDebug.Unreachable(eventArgs.Message);
            eventArgs.SetHandled();

        }

        static public void DEBUG_MSG(string sMessage = "", [CallerLineNumber] int iSourceLineNumber = 0, [CallerMemberName] string sMemberName = "", [CallerFilePath] string sSourceFilePath = "")
        {
        }

        /// <summary>
        /// This method serves as a conditional assertion in non-development builds (e.g. release/QAT builds).
        /// </summary>
        static public void DEBUG_ASSERT(bool bCondition, string sMessage = "", [CallerArgumentExpression("bCondition")] string sCondition = null, [CallerLineNumber] int iSourceLineNumber = 0, [CallerMemberName] string sMemberName = "", [CallerFilePath] string sSourceFilePath = "")
        {
        }

        static public void DEBUG_MSG_FOR(string sUserNameCommaSeparatedList, string sMessage = "", [CallerLineNumber] int iSourceLineNumber = 0, [CallerMemberName] string sMemberName = "", [CallerFilePath] string sSourceFilePath = "")
        {
        }

        /// <summary>
        /// This method serves as a conditional assertion in non-development builds (e.g. release/QAT builds).
        /// </summary>
        static public void DEBUG_ASSERT_FOR(bool bCondition, string sUserNameCommaSeparatedList, string sMessage = "", [CallerArgumentExpression("bCondition")] string sCondition = null, [CallerLineNumber] int iSourceLineNumber = 0, [CallerMemberName] string sMemberName = "", [CallerFilePath] string sSourceFilePath = "")
        {
        }

        /// <summary>
        /// This method serves as a conditional debug break in non-development builds (e.g. release/QAT builds).
        /// </summary>
        static public void DEBUG_BREAK()
        {
        }

        /// <summary>
        /// This method serves as a conditional asynchronous trace in non-development builds (e.g. release/QAT builds).
        /// </summary>
        static public async void DEBUG_TRACE(string s)
        {
            string sTraceMessage = await Task.FromResult(s);

        }

        static public void Assert(bool bCondition, string sMessage = "", [CallerArgumentExpression("bCondition")] string sCondition = null, [CallerLineNumber] int iSourceLineNumber = 0, [CallerMemberName] string sMemberName = "", [CallerFilePath] string sSourceFilePath = "")
        {

        }

        static public async Task AssertAsync(bool bCondition, string sMessage = "", [CallerArgumentExpression("bCondition")] string sCondition = null, [CallerLineNumber] int iSourceLineNumber = 0, [CallerMemberName] string sMemberName = "", [CallerFilePath] string sSourceFilePath = "")
        {

            await Task.CompletedTask;
        }

        static public void Unreachable(string sMessage = "", [CallerLineNumber] int iSourceLineNumber = 0, [CallerMemberName] string sMemberName = "", [CallerFilePath] string sSourceFilePath = "")
        {
        }

        static public async Task UnreachableAsync(string sMessage = "", [CallerLineNumber] int iSourceLineNumber = 0, [CallerMemberName] string sMemberName = "", [CallerFilePath] string sSourceFilePath = "")
        {
            await Task.CompletedTask;
        }

        static public Boolean Verify(bool bCondition, string sMessage = "", [CallerArgumentExpression("bCondition")] string sCondition = null, [CallerLineNumber] int iSourceLineNumber = 0, [CallerMemberName] string sMemberName = "", [CallerFilePath] string sSourceFilePath = "")
        {
            return bCondition;
        }

        static async public Task<bool> VerifyAsync(bool bCondition, string sMessage = "", [CallerArgumentExpression("bCondition")] string sCondition = null, [CallerLineNumber] int iSourceLineNumber = 0, [CallerMemberName] string sMemberName = "", [CallerFilePath] string sSourceFilePath = "")
        {
            await Task.CompletedTask;
            return bCondition;
        }


        static public void NotYetImplemented(string sMessage = "", [CallerLineNumber] int iSourceLineNumber = 0, [CallerMemberName] string sMemberName = "", [CallerFilePath] string sSourceFilePath = "")
        {
        }

        static public async Task NotYetImplementedAsync(string sMessage = "", [CallerLineNumber] int iSourceLineNumber = 0, [CallerMemberName] string sMemberName = "", [CallerFilePath] string sSourceFilePath = "")
        {
            await Task.CompletedTask;
        }

        static private FinalAssertionResults DetermineActionForFailedAssertion(string sCondition, string sMessage, AssertionTypeEnumWRT eAssertionType, int iSourceLineNumber, string sMemberName, string sSourceFilePath)
        {
            FinalAssertionResults results = new FinalAssertionResults();

            results.AssertionTitle = String.Format("{0}", eAssertionType);
            if (!String.IsNullOrEmpty(sCondition))
            {
                results.FullAssertionMessage += "Failed: " + sCondition + "\n";
            }
            results.FullAssertionMessage += String.Format("{0}\n{1} {2} Line {3}", sMessage, sSourceFilePath, sMemberName, iSourceLineNumber);

            results.FinalAction = AssertionActionEnumWRT.IGNORE_AND_CONTINUE;

            if (PrintHelperLowLevelUtilities.IsAssertionFacilityEnabled())
            {
                results.FinalAction = PrintHelperLowLevelUtilities.DetermineActionForFailedAssertion(sCondition, sMessage, eAssertionType, iSourceLineNumber, sMemberName, sSourceFilePath);
            }

            results.ToastMessage = String.Format("{0}().{1}|{2}", sMemberName, iSourceLineNumber, sMessage);
            ObrefenToast.DisplayToast(ObrefenToast.GetToastAssertArgumentDesignator(), results.ToastMessage, results.AssertionTitle, results.FullAssertionMessage);

            return results;
        }

        static private async Task<FinalAssertionResults> DetermineActionForFailedAssertionAsync(string sCondition, string sMessage, AssertionTypeEnumWRT eAssertionType, int iSourceLineNumber, string sMemberName, string sSourceFilePath)
        {
            await Task.CompletedTask;
            return DetermineActionForFailedAssertion(sCondition, sMessage, eAssertionType, iSourceLineNumber, sMemberName, sSourceFilePath);
        }

        static private void ExecuteFinalActionForFailedAssertion(FinalAssertionResults finalAssertionResults)
        {
            switch (finalAssertionResults.FinalAction)
            {
                case AssertionActionEnumWRT.THROW_EXCEPTION:
                    throw new ApplicationException(finalAssertionResults.AssertionTitle + "\n" + finalAssertionResults.FullAssertionMessage);

                case AssertionActionEnumWRT.ISSUE_DEBUG_BREAK:
                    if (!Debugger.IsAttached)
                    {
                        Debugger.Launch();
                    }
                    else
                    {
                        Debugger.Break();
                    }
                    break;

                case AssertionActionEnumWRT.IGNORE_AND_CONTINUE:
                    break;

                case AssertionActionEnumWRT.FIRE_BUILT_IN_ASSERTION:
                    //  We shouldn't get here if we're not in development mode.
                    break;
            }
        }

        static private void Message_Impl(bool bCondition, string sOptionalMessagePrefix, string sMessage = "", bool logAsError = false, [CallerArgumentExpression("bCondition")] string sCondition = null, [CallerLineNumber] int iSourceLineNumber = 0, [CallerMemberName] string sMemberName = "", [CallerFilePath] string sSourceFilePath = "")
        {
            sOptionalMessagePrefix = sOptionalMessagePrefix ?? "";
            sMessage = sMessage ?? "";
            if (!bCondition)
            {
                String sAssertionMessage = sOptionalMessagePrefix + sMessage;
            }
        }

        static private void ToastAssert(bool bCondition, string sToastMessage, string sTitle = "", string sFullMessage = "")
        {
        }

        static public string ProcessUnhandledOrTopLevelException(string sSource, Exception e, bool fAllowAssert = true)
        {
            String sExceptionMessage = "Exception thrown: " + sSource + ". Message:";
            String sStackTraceMessage = "";

            if (e != null)
            {
                sExceptionMessage += " " + e.Message;

                if (e.StackTrace != null)
                {
                    sStackTraceMessage += " Stack Trace: " + e.StackTrace;
                }

                if (e.InnerException != null)
                {
                    sStackTraceMessage += "\n\nInner Exception:\n\n" + e.InnerException.Message;

                    if (e.InnerException.StackTrace != null)
                    {
                        sStackTraceMessage += "\n\nInner Exception Stack Trace:\n\n" + e.InnerException.StackTrace;
                    }
                }
            }

            if (!(e is System.IO.FileNotFoundException))
            {
                if (fAllowAssert)
                {
                    Unreachable(sExceptionMessage + sStackTraceMessage);
                }
            }

            return sExceptionMessage;
        }

        static public string GetWindowsErrorMessageFromErrorCode(int errorCode)
        {
            uint FORMAT_MESSAGE_FROM_SYSTEM = 0x00001000;
            uint FORMAT_MESSAGE_IGNORE_INSERTS = 0x00000200;
            uint FORMAT_MESSAGE_ALLOCATE_BUFFER = 0x00000100; // lpBuffer receives a pointer to the message

            uint dwFlags = FORMAT_MESSAGE_ALLOCATE_BUFFER | FORMAT_MESSAGE_FROM_SYSTEM | FORMAT_MESSAGE_IGNORE_INSERTS;
            uint dwLanguageId = 0x00000409; // language id for English messages is 0x09

            string errorMessage = null;
            uint lpBufferCharWidth = 512;

            uint result = FormatMessage(dwFlags, IntPtr.Zero, (uint)errorCode, dwLanguageId, ref errorMessage, lpBufferCharWidth, IntPtr.Zero);
            if (result != 0)
            {
                return errorMessage.Trim();
            }
            else
            {
                return String.Format("Error code {0}", errorCode);
            }
        }

        //
        // This function locates the current user's user name.  It does so via the Windows Parsing Layer, which may or
        // may not be ready e.g. upon system startup.
        // Therefore, you must call this function at the very last moment.
        // You should NOT call this function e.g. at class initialization time.
        //
        static public string GetUserName()
        {
            String sUserName = "";

            //  WindowsIdentity.GetCurrent().Name returns a string in the form "domain\\user".
            String[] sUserLogin = WindowsIdentity.GetCurrent().Name.Split('\\');

            Assert((sUserLogin != null) && (sUserLogin.Length == 2), "Failed to get the user's login name and domain name via WindowsIdentity.GetCurrent()", "(null != sUserLogin) && (sUserLogin.Length == 2)");

            if ((sUserLogin != null) && (sUserLogin.Length == 2))
            {
                sUserName = sUserLogin[1];
            }

            return sUserName;
        }

        public static void PromptToAttachDebugger(String sAppNameSuffix = "")
        {
            PromptToAttachDebugger_impl(false, sAppNameSuffix);
        }

        public static void PromptToAttachDebuggerForNonInteractiveProcesses()
        {
            PromptToAttachDebugger_impl(true, "");
        }

        public static void PromptToAttachDebugger_impl(bool isNonInteractiveProcess, String sAppNameSuffix = "")
        {
#if CONTROLLER_DEBUGGING_OVERINGSTALLATION
        bool fChecked = true;
#else
            bool fChecked = false;
#endif

            String sAppName = AppDomain.CurrentDomain.FriendlyName;
            int idxFileSuffix = sAppName.LastIndexOf('.');
            if (-1 != idxFileSuffix)
            {
                sAppName = sAppName.Substring(0, idxFileSuffix);
            }
            sAppName += sAppNameSuffix;

            const string REGPATH = "Software\\Obrefen\\PrinterDriver\\V6.0\\PromptToAttachDebugger";
            const string REGDEFAULT_PROMPT = "never";
            String sSetting = REGDEFAULT_PROMPT;
            const string REGDEFAULT_TYPE = "debuggerlaunch";
            String sType = REGDEFAULT_TYPE;

            try
            {
                using (RegistryKey localMachineKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                {
                    using (RegistryKey regKey = localMachineKey?.OpenSubKey(REGPATH))
                    {
                        if (null != regKey)
                        {
                            sSetting = (String)regKey.GetValue(sAppName, REGDEFAULT_PROMPT);
                            sType = (String)regKey.GetValue("TypeOfPrompt", REGDEFAULT_TYPE);
                        }
                    }
                }
            }
            catch
            {
                // Ignore exceptions - use default values of REGDEFAULT_PROMPT and REGDEFAULT_TYPE as prompt setting and type.
            }

            sSetting = (sSetting != null) ? sSetting.ToLowerInvariant() : REGDEFAULT_PROMPT;
            if ((sSetting == "always") || ((fChecked) && (sSetting == "checked")))
            {
                if (isNonInteractiveProcess)
                {
                    sType = REGDEFAULT_TYPE;
                }
                else
                {
                    sType = (sType != null) ? sType.ToLowerInvariant() : REGDEFAULT_TYPE;
                }


                {
                    if (sType == "messagebox")
                    {
                        ShowAttachDebuggerMessageBox(sAppName);
                    }
                    else if (sType == REGDEFAULT_TYPE)
                    {
                        System.Diagnostics.Debugger.Launch();
                    }
                }
            }
        }

        // WPF's MessageBox sits in a method of its own, so that PresentationFramework is loaded only
        // when the "messagebox" prompt is asked for.
        private static void ShowAttachDebuggerMessageBox(String sAppName)
        {
            System.Windows.MessageBox.Show("Attach debugger now, then hit OK.", sAppName, System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.None, System.Windows.MessageBoxResult.OK, System.Windows.MessageBoxOptions.DefaultDesktopOnly);
        }
    }
}
