/*
 * Keeps one process-wide XmlConfigLogger and offers static Try* entry points that log through it
 * when it exists and otherwise fall back to the static Logging and ObrefenDebug routines.
 * CreateInstanceAndEnsureSingletonIsEstablished builds a logger aimed at the XmlConfig log folder
 * and file, and only the first logger made this way becomes the shared instance. GetInstance
 * reports an absent instance through ObrefenDebug.Verify and then creates one named "XmlConfig",
 * while TryGetInstance only reads the field. Every Try* method reads the shared instance once and
 * forwards the caller's own line, member and file, so reports point at the real call site.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;

namespace BrabeVik.PrintHelper
{
    /// <summary>
    /// Derives from CircularLogger, whose constructor receives the application name, folder and
    /// file path. The Log, DbgLog, DEBUG and assertion methods called on oLogger below are reached
    /// through that base.
    /// </summary>
    public class XmlConfigLogger : CircularLogger
    {
        /// <summary>
        /// Stays null until the first creation call and is never reset in this class. The Try*
        /// methods treat null as the signal to use the static fallbacks.
        /// </summary>
        private static XmlConfigLogger _instance = null;

        /// <summary>
        /// Every call builds and returns a new logger, but only the first one becomes _instance. A
        /// later call, for example with a different sAppName, gets its own logger while the shared
        /// one keeps the first app name.
        /// </summary>
        public static XmlConfigLogger CreateInstanceAndEnsureSingletonIsEstablished(string sAppName)
        {
            string sLogFolder = XmlConfigCommonUtilities.GetXmlConfigLogFilePath(); // e.g. C:\Data\Users\Default\AppData\Local\Obrefen\XmlConfig

            // The folder and file name both come from XmlConfigCommonUtilities, so every logger
            // made here targets the same file whatever sAppName is.
            string sLogFile = Path.Combine(sLogFolder, XmlConfigCommonUtilities.XML_CONFIG_LOG_FILE_NAME);

            var newOne = new XmlConfigLogger(sAppName, sLogFolder, sLogFile);

            // This supports use case where exactly one utility is run before any others.
            if (_instance == null)
            {
                _instance = newOne;
            }

            // Returns newOne rather than _instance, so the caller always gets a logger carrying
            // its own app name even when a shared instance already existed.
            return newOne;
        }
        /// <summary>
        /// When Verify reports the instance absent, the creation call below fills _instance, since
        /// the field is still null. That new logger is then what gets returned.
        /// </summary>
        public static XmlConfigLogger GetInstance()
        {
            if (!Obrefen.Printers.Extensions.Common.Utility.ObrefenDebug.Verify(_instance != null))
            {
                // create a logger that writes to XmlConfig folder
                CreateInstanceAndEnsureSingletonIsEstablished("XmlConfig");
            }
            // Returns the field rather than any local. On the creation path this is the logger
            // just made.
            return _instance;
        }

        // Avoid side effects on the singleton in code called by both XmlConfigFromFile and Standalone.
        public static XmlConfigLogger TryGetInstance()
        {
            // Unlike GetInstance, this neither reports nor creates anything, so a null result
            // simply means no logger has been established yet.
            return _instance;
        }

        public static void TryLog1(String msg,
                            [CallerLineNumber] int iCallingLineNumber = 0,
                            [CallerMemberName] string sCallingMethodName = "",
                            [CallerFilePath] string sSourceFilePath = "")
        {
            // Reads the shared instance once into a local, so the null check and the call use the
            // same object.
            var oLogger = TryGetInstance();
            if (oLogger != null)
            {
                oLogger.Log1(msg, iCallingLineNumber, sCallingMethodName, sSourceFilePath);
            }
            else
            {
                // The fallback passes the message straight to Logging.Log1. Output written before
                // any instance exists therefore lacks whatever text the instance would add.
                Logging.Log1(msg, iCallingLineNumber, sCallingMethodName, sSourceFilePath);
            }
        }
        public static void TryLog2(String msg,
                            [CallerLineNumber] int iCallingLineNumber = 0,
                            [CallerMemberName] string sCallingMethodName = "",
                            [CallerFilePath] string sSourceFilePath = "")
        {
            // Same dispatch as TryLog1: use the shared instance if present, otherwise the static
            // level-2 routine.
            var oLogger = TryGetInstance();
            if (oLogger != null)
            {
                oLogger.Log2(msg, iCallingLineNumber, sCallingMethodName, sSourceFilePath);
            }
            else
            {
                Logging.Log2(msg, iCallingLineNumber, sCallingMethodName, sSourceFilePath);
            }
        }
        public static void TryLog3(String msg,
                            [CallerLineNumber] int iCallingLineNumber = 0,
                            [CallerMemberName] string sCallingMethodName = "",
                            [CallerFilePath] string sSourceFilePath = "")
        {
            // Same dispatch for level 3, with the caller's location forwarded on both branches.
            var oLogger = TryGetInstance();
            if (oLogger != null)
            {
                oLogger.Log3(msg, iCallingLineNumber, sCallingMethodName, sSourceFilePath);
            }
            else
            {
                Logging.Log3(msg, iCallingLineNumber, sCallingMethodName, sSourceFilePath);
            }
        }
        public static void TryLogErr(String msg,
                            [CallerLineNumber] int iCallingLineNumber = 0,
                            [CallerMemberName] string sCallingMethodName = "",
                            [CallerFilePath] string sSourceFilePath = "")
        {
            // An error logged before any instance exists still reaches Logging.LogErr, so it is
            // not lost.
            var oLogger = TryGetInstance();
            if (oLogger != null)
            {
                oLogger.LogErr(msg, iCallingLineNumber, sCallingMethodName, sSourceFilePath);
            }
            else
            {
                Logging.LogErr(msg, iCallingLineNumber, sCallingMethodName, sSourceFilePath);
            }
        }
        public static void TryLogFlow1(String msg,
                            [CallerLineNumber] int iCallingLineNumber = 0,
                            [CallerMemberName] string sCallingMethodName = "",
                            [CallerFilePath] string sSourceFilePath = "")
        {
            // The flow levels use the same instance-or-static dispatch.
            var oLogger = TryGetInstance();
            if (oLogger != null)
            {
                oLogger.LogFlow1(msg, iCallingLineNumber, sCallingMethodName, sSourceFilePath);
            }
            else
            {
                Logging.LogFlow1(msg, iCallingLineNumber, sCallingMethodName, sSourceFilePath);
            }
        }
        public static void TryLogFlow2(String msg,
                            [CallerLineNumber] int iCallingLineNumber = 0,
                            [CallerMemberName] string sCallingMethodName = "",
                            [CallerFilePath] string sSourceFilePath = "")
        {
            // Same dispatch for the second flow level.
            var oLogger = TryGetInstance();
            if (oLogger != null)
            {
                oLogger.LogFlow2(msg, iCallingLineNumber, sCallingMethodName, sSourceFilePath);
            }
            else
            {
                Logging.LogFlow2(msg, iCallingLineNumber, sCallingMethodName, sSourceFilePath);
            }
        }
        public static void TryLogFlow3(String msg,
                            [CallerLineNumber] int iCallingLineNumber = 0,
                            [CallerMemberName] string sCallingMethodName = "",
                            [CallerFilePath] string sSourceFilePath = "")
        {
            // Same dispatch for the third flow level.
            var oLogger = TryGetInstance();
            if (oLogger != null)
            {
                oLogger.LogFlow3(msg, iCallingLineNumber, sCallingMethodName, sSourceFilePath);
            }
            else
            {
                Logging.LogFlow3(msg, iCallingLineNumber, sCallingMethodName, sSourceFilePath);
            }
        }


        public static void TryDbgLog1(String msg,
                            [CallerLineNumber] int iCallingLineNumber = 0,
                            [CallerMemberName] string sCallingMethodName = "",
                            [CallerFilePath] string sSourceFilePath = "")
        {
            // With an instance, the Dbg method is used. Without one, it falls back to the same
            // Logging.Log1 as TryLog1, so the two differ only in what the instance's DbgLog1 does.
            var oLogger = TryGetInstance();
            if (oLogger != null)
            {
                oLogger.DbgLog1(msg, iCallingLineNumber, sCallingMethodName, sSourceFilePath);
            }
            else
            {
                Logging.Log1(msg, iCallingLineNumber, sCallingMethodName, sSourceFilePath);
            }
        }
        public static void TryDbgLog2(String msg,
                            [CallerLineNumber] int iCallingLineNumber = 0,
                            [CallerMemberName] string sCallingMethodName = "",
                            [CallerFilePath] string sSourceFilePath = "")
        {
            // The level-2 Dbg form falls back to the same routine as TryLog2.
            var oLogger = TryGetInstance();
            if (oLogger != null)
            {
                oLogger.DbgLog2(msg, iCallingLineNumber, sCallingMethodName, sSourceFilePath);
            }
            else
            {
                Logging.Log2(msg, iCallingLineNumber, sCallingMethodName, sSourceFilePath);
            }
        }
        public static void TryDbgLog3(String msg,
                            [CallerLineNumber] int iCallingLineNumber = 0,
                            [CallerMemberName] string sCallingMethodName = "",
                            [CallerFilePath] string sSourceFilePath = "")
        {
            // The level-3 Dbg form falls back to the same routine as TryLog3.
            var oLogger = TryGetInstance();
            if (oLogger != null)
            {
                oLogger.DbgLog3(msg, iCallingLineNumber, sCallingMethodName, sSourceFilePath);
            }
            else
            {
                Logging.Log3(msg, iCallingLineNumber, sCallingMethodName, sSourceFilePath);
            }
        }
        public static void TryDbgLogErr(String msg,
                            [CallerLineNumber] int iCallingLineNumber = 0,
                            [CallerMemberName] string sCallingMethodName = "",
                            [CallerFilePath] string sSourceFilePath = "")
        {
            // Falls back to Logging.LogErr, the same routine TryLogErr uses.
            var oLogger = TryGetInstance();
            if (oLogger != null)
            {
                oLogger.DbgLogErr(msg, iCallingLineNumber, sCallingMethodName, sSourceFilePath);
            }
            else
            {
                Logging.LogErr(msg, iCallingLineNumber, sCallingMethodName, sSourceFilePath);
            }
        }
        public static void TryDbgLogFlow1(String msg,
                            [CallerLineNumber] int iCallingLineNumber = 0,
                            [CallerMemberName] string sCallingMethodName = "",
                            [CallerFilePath] string sSourceFilePath = "")
        {
            // The Dbg flow forms fall back to the plain LogFlow routines.
            var oLogger = TryGetInstance();
            if (oLogger != null)
            {
                oLogger.DbgLogFlow1(msg, iCallingLineNumber, sCallingMethodName, sSourceFilePath);
            }
            else
            {
                Logging.LogFlow1(msg, iCallingLineNumber, sCallingMethodName, sSourceFilePath);
            }
        }
        public static void TryDbgLogFlow2(String msg,
                            [CallerLineNumber] int iCallingLineNumber = 0,
                            [CallerMemberName] string sCallingMethodName = "",
                            [CallerFilePath] string sSourceFilePath = "")
        {
            // Falls back to the second flow routine.
            var oLogger = TryGetInstance();
            if (oLogger != null)
            {
                oLogger.DbgLogFlow2(msg, iCallingLineNumber, sCallingMethodName, sSourceFilePath);
            }
            else
            {
                Logging.LogFlow2(msg, iCallingLineNumber, sCallingMethodName, sSourceFilePath);
            }
        }
        public static void TryDbgLogFlow3(String msg,
                            [CallerLineNumber] int iCallingLineNumber = 0,
                            [CallerMemberName] string sCallingMethodName = "",
                            [CallerFilePath] string sSourceFilePath = "")
        {
            // Falls back to the third flow routine.
            var oLogger = TryGetInstance();
            if (oLogger != null)
            {
                oLogger.DbgLogFlow3(msg, iCallingLineNumber, sCallingMethodName, sSourceFilePath);
            }
            else
            {
                Logging.LogFlow3(msg, iCallingLineNumber, sCallingMethodName, sSourceFilePath);
            }
        }



        public static void TryDEBUG_MSG(String msg,
                            [CallerLineNumber] int iCallingLineNumber = 0,
                            [CallerMemberName] string sCallingMethodName = "",
                            [CallerFilePath] string sSourceFilePath = "")
        {
            // The DEBUG and assertion forms fall back to ObrefenDebug rather than Logging,
            // matching where the instance methods send them.
            var oLogger = TryGetInstance();
            if (oLogger != null)
            {
                oLogger.DEBUG_MSG(msg, iCallingLineNumber, sCallingMethodName, sSourceFilePath);
            }
            else
            {
                // Without a shared instance, the message goes to ObrefenDebug directly.
                Obrefen.Printers.Extensions.Common.Utility.ObrefenDebug.DEBUG_MSG(msg, iCallingLineNumber, sCallingMethodName, sSourceFilePath);
            }
        }

        public static void TryDEBUG_MSG_FOR(string sUserNameCommaSeparatedList,
                                    String msg,
                                    [CallerLineNumber] int iCallingLineNumber = 0,
                                    [CallerMemberName] string sCallingMethodName = "",
                                    [CallerFilePath] string sSourceFilePath = "")
        {
            // The user list is passed through unchanged on both branches, so the same names apply
            // whether or not an instance exists.
            var oLogger = TryGetInstance();
            if (oLogger != null)
            {
                oLogger.DEBUG_MSG_FOR(sUserNameCommaSeparatedList, msg, iCallingLineNumber, sCallingMethodName, sSourceFilePath);
            }
            else
            {
                // The user list and message are passed directly to ObrefenDebug when no shared
                // instance exists.
                Obrefen.Printers.Extensions.Common.Utility.ObrefenDebug.DEBUG_MSG_FOR(sUserNameCommaSeparatedList, msg, iCallingLineNumber, sCallingMethodName, sSourceFilePath);
            }
        }

        public static void TryDEBUG_ASSERT_FOR(bool bCondition,
                                    string sUserNameCommaSeparatedList,
                                    String msg,
                                    [CallerArgumentExpression("bCondition")] string sCondition = null,
                                    [CallerLineNumber] int iCallingLineNumber = 0,
                                    [CallerMemberName] string sCallingMethodName = "",
                                    [CallerFilePath] string sSourceFilePath = "")
        {
            // sCondition is captured at the original call site and passed on explicitly. If it
            // were left out, the inner call's CallerArgumentExpression would capture only the text
            // "bCondition".
            var oLogger = TryGetInstance();
            if (oLogger != null)
            {
                oLogger.DEBUG_ASSERT_FOR(bCondition, sUserNameCommaSeparatedList, msg, sCondition, iCallingLineNumber, sCallingMethodName, sSourceFilePath);
            }
            else
            {
                Obrefen.Printers.Extensions.Common.Utility.ObrefenDebug.DEBUG_ASSERT_FOR(bCondition, sUserNameCommaSeparatedList, msg,
                                    sCondition, iCallingLineNumber, sCallingMethodName, sSourceFilePath);
            }
        }

        public static void TryAssert(bool bCondition,
                                    String msg = "",
                                    [CallerArgumentExpression("bCondition")] string sCondition = null,
                                    [CallerLineNumber] int iCallingLineNumber = 0,
                                    [CallerMemberName] string sCallingMethodName = "",
                                    [CallerFilePath] string sSourceFilePath = "")
        {
            // Like the other assertion forms, it forwards the captured condition text and the
            // caller's location on both branches.
            var oLogger = TryGetInstance();
            if (oLogger != null)
            {
                oLogger.Assert(bCondition, msg, sCondition, iCallingLineNumber, sCallingMethodName, sSourceFilePath);
            }
            else
            {
                Obrefen.Printers.Extensions.Common.Utility.ObrefenDebug.Assert(bCondition, msg, sCondition, iCallingLineNumber, sCallingMethodName, sSourceFilePath);
            }
        }

        public static bool TryVerify(bool bCondition,
                                    String msg = "",
                                    [CallerArgumentExpression("bCondition")] string sCondition = null,
                                    [CallerLineNumber] int iCallingLineNumber = 0,
                                    [CallerMemberName] string sCallingMethodName = "",
                                    [CallerFilePath] string sSourceFilePath = "")
        {
            // Both branches return the verification result, so callers can branch on it the same
            // way whether or not an instance exists.
            var oLogger = TryGetInstance();
            if (oLogger != null)
            {
                return oLogger.Verify(bCondition, msg, sCondition, iCallingLineNumber, sCallingMethodName, sSourceFilePath);
            }
            else
            {
                return Obrefen.Printers.Extensions.Common.Utility.ObrefenDebug.Verify(bCondition, msg, sCondition, iCallingLineNumber, sCallingMethodName, sSourceFilePath);
            }
        }

        public static void TryUnreachable(String msg = "", [CallerLineNumber] int iCallingLineNumber = 0,
                                    [CallerMemberName] string sCallingMethodName = "",
                                    [CallerFilePath] string sSourceFilePath = "")
        {
            // With an instance, the message is handed to its Unreachable wrapper, which may add
            // text. The fallback forwards it as given.
            var oLogger = TryGetInstance();
            if (oLogger != null)
            {
                oLogger.Unreachable(msg, iCallingLineNumber, sCallingMethodName, sSourceFilePath);
            }
            else
            {
                // With no shared instance, the bare message is sent to ObrefenDebug.Unreachable.
                Obrefen.Printers.Extensions.Common.Utility.ObrefenDebug.Unreachable(msg, iCallingLineNumber, sCallingMethodName, sSourceFilePath);
            }
        }


        /// <summary>
        /// Private, so loggers can only be made through
        /// CreateInstanceAndEnsureSingletonIsEstablished, which supplies the folder and file path.
        /// All three arguments go unchanged to CircularLogger.
        /// </summary>
        private XmlConfigLogger(string appName, string logFolder, string logFilePath)
            : base(appName, logFolder, logFilePath)
        {
        }

    } // class
} // namespace
