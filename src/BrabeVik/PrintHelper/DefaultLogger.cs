/*
 * Gives each client component its own logger object that tags its messages with the component's
 * name and forwards them to the static Logging class or to ObrefenDebug, together with the
 * caller's line, member and file. The constructor stores the name and builds a "Name: " prefix
 * once, and nothing else in the class writes those two fields. Each wrapper makes a single call.
 * It prefixes a non-empty message and passes the compiler-captured caller arguments through
 * unchanged, so the recorded location is the original call site and not this class. The Log,
 * DbgLog and JustLog families all reach the same Logging routines, and the DEBUG, Assert, Verify
 * and Unreachable wrappers reach ObrefenDebug.
 */
using System;
using System.Runtime.CompilerServices;

namespace BrabeVik.PrintHelper
{
    // Use a non-static interface for logging and assertions that delegates to a
    // static interface. This allows diffferent parts (e.g. singleton classes) of 
    // an overall client (e.g. ESS or XmlConfig) to switch out how they write
    // their Log{n} and DbgLog{n}.
    public class DefaultLogger : ILoggingAndAssertions
    {
        // Component name, e.g. "XmlConfigCore"
        private string _clientComponentName = "";

        // Prefix for logging, e.g. "XmlConfigCore: "
        private string _clientComponentPrefix = "";

        /// <summary>
        /// Both fields start as empty strings, so a logger built with no argument or with an empty
        /// name keeps an empty prefix and forwards messages unchanged. For example, the name
        /// "XmlConfigCore" gives the prefix "XmlConfigCore: ", and Log1("loaded") then forwards
        /// "XmlConfigCore: loaded".
        /// </summary>
        public DefaultLogger(string sClientComponentName = "")
            : base()
        {
            // The argument is stored as given, so a null name makes ClientComponentName return
            // null even though the field started as an empty string.
            _clientComponentName = sClientComponentName;

            // The prefix is built only for a non-empty name, so an unnamed logger never puts a
            // bare ": " in front of its messages.
            if (!String.IsNullOrEmpty(sClientComponentName))
            {
                _clientComponentPrefix = sClientComponentName + ": ";
            }
        }

        /// <summary>
        /// Returns the name exactly as passed to the constructor, without the colon and space that
        /// the prefix adds.
        /// </summary>
        public string ClientComponentName()
        {
            return _clientComponentName;
        }

        /////////////////////////////////////////////////////////////////////////
        // Pass-through wrappers around the core Logging routines 
        /////////////////////////////////////////////////////////////////////////
        public void Log1(String msg,
                    [CallerLineNumber] int iCallingLineNumber = 0,
                    [CallerMemberName] string sCallingMethodName = "",
                    [CallerFilePath] string sSourceFilePath = "")
        {
            // The caller-info defaults are filled in by the compiler at the caller's site. Passing
            // them on explicitly keeps Logging.Log1 from recording this wrapper's own line and
            // method. An empty message is forwarded as empty, not as the prefix alone, so a blank
            // log call stays blank. A null message fails the == "" test, and concatenating it
            // yields just the prefix.
            Logging.Log1(msg == "" ? "" : _clientComponentPrefix + msg, iCallingLineNumber, sCallingMethodName, sSourceFilePath);
        }
        public void Log2(String msg,
                    [CallerLineNumber] int iCallingLineNumber = 0,
                    [CallerMemberName] string sCallingMethodName = "",
                    [CallerFilePath] string sSourceFilePath = "")
        {
            // Same pattern as Log1, sent to the level-2 routine. The prefix is added here, so the
            // level-specific routine receives an already tagged message.
            Logging.Log2(msg == "" ? "" : _clientComponentPrefix + msg, iCallingLineNumber, sCallingMethodName, sSourceFilePath);
        }
        public void Log3(String msg,
                    [CallerLineNumber] int iCallingLineNumber = 0,
                    [CallerMemberName] string sCallingMethodName = "",
                    [CallerFilePath] string sSourceFilePath = "")
        {
            // Level 3 uses the same empty-message rule and the same caller-info pass-through.
            Logging.Log3(msg == "" ? "" : _clientComponentPrefix + msg, iCallingLineNumber, sCallingMethodName, sSourceFilePath);
        }
        public void Log4(String msg,
                    [CallerLineNumber] int iCallingLineNumber = 0,
                    [CallerMemberName] string sCallingMethodName = "",
                    [CallerFilePath] string sSourceFilePath = "")
        {
            // Level 4 forwards the same way. The prefix is the only change made to the message.
            Logging.Log4(msg == "" ? "" : _clientComponentPrefix + msg, iCallingLineNumber, sCallingMethodName, sSourceFilePath);
        }
        public void LogErr(String msg,
                    [CallerLineNumber] int iCallingLineNumber = 0,
                    [CallerMemberName] string sCallingMethodName = "",
                    [CallerFilePath] string sSourceFilePath = "")
        {
            // An empty error message reaches Logging.LogErr with no component name attached, the
            // same as the other levels.
            Logging.LogErr(msg == "" ? "" : _clientComponentPrefix + msg, iCallingLineNumber, sCallingMethodName, sSourceFilePath);
        }
        public void LogFlow1(String msg,
                    [CallerLineNumber] int iCallingLineNumber = 0,
                    [CallerMemberName] string sCallingMethodName = "",
                    [CallerFilePath] string sSourceFilePath = "")
        {
            // The flow wrappers follow the identical prefix rule and differ only in which Logging
            // routine they call.
            Logging.LogFlow1(msg == "" ? "" : _clientComponentPrefix + msg, iCallingLineNumber, sCallingMethodName, sSourceFilePath);
        }
        public void LogFlow2(String msg,
                    [CallerLineNumber] int iCallingLineNumber = 0,
                    [CallerMemberName] string sCallingMethodName = "",
                    [CallerFilePath] string sSourceFilePath = "")
        {
            // Forwards to the second flow routine with the caller's location intact.
            Logging.LogFlow2(msg == "" ? "" : _clientComponentPrefix + msg, iCallingLineNumber, sCallingMethodName, sSourceFilePath);
        }
        public void LogFlow3(String msg,
                    [CallerLineNumber] int iCallingLineNumber = 0,
                    [CallerMemberName] string sCallingMethodName = "",
                    [CallerFilePath] string sSourceFilePath = "")
        {
            // Forwards to the third flow routine. Like every wrapper here, it returns nothing and
            // adds no handling of its own.
            Logging.LogFlow3(msg == "" ? "" : _clientComponentPrefix + msg, iCallingLineNumber, sCallingMethodName, sSourceFilePath);
        }
        // Debug versions
        public void DbgLog1(String msg,
                    [CallerLineNumber] int iCallingLineNumber = 0,
                    [CallerMemberName] string sCallingMethodName = "",
                    [CallerFilePath] string sSourceFilePath = "")
        {
            // The Dbg variant makes the same call with the same arguments as Log1. From this class
            // the two produce identical output, and nothing here makes it depend on a debug build
            // or a flag.
            Logging.Log1(msg == "" ? "" : _clientComponentPrefix + msg, iCallingLineNumber, sCallingMethodName, sSourceFilePath);
        }
        public void DbgLog2(String msg,
                    [CallerLineNumber] int iCallingLineNumber = 0,
                    [CallerMemberName] string sCallingMethodName = "",
                    [CallerFilePath] string sSourceFilePath = "")
        {
            // Same target as Log2. The Dbg name does not change the routine that is reached.
            Logging.Log2(msg == "" ? "" : _clientComponentPrefix + msg, iCallingLineNumber, sCallingMethodName, sSourceFilePath);
        }
        public void DbgLog3(String msg,
                    [CallerLineNumber] int iCallingLineNumber = 0,
                    [CallerMemberName] string sCallingMethodName = "",
                    [CallerFilePath] string sSourceFilePath = "")
        {
            // Same target and arguments as Log3.
            Logging.Log3(msg == "" ? "" : _clientComponentPrefix + msg, iCallingLineNumber, sCallingMethodName, sSourceFilePath);
        }
        public void DbgLog4(String msg,
                    [CallerLineNumber] int iCallingLineNumber = 0,
                    [CallerMemberName] string sCallingMethodName = "",
                    [CallerFilePath] string sSourceFilePath = "")
        {
            // Same target and arguments as Log4.
            Logging.Log4(msg == "" ? "" : _clientComponentPrefix + msg, iCallingLineNumber, sCallingMethodName, sSourceFilePath);
        }
        public void DbgLogErr(String msg,
                    [CallerLineNumber] int iCallingLineNumber = 0,
                    [CallerMemberName] string sCallingMethodName = "",
                    [CallerFilePath] string sSourceFilePath = "")
        {
            // Goes to the same Logging.LogErr as LogErr, with the same prefix rule.
            Logging.LogErr(msg == "" ? "" : _clientComponentPrefix + msg, iCallingLineNumber, sCallingMethodName, sSourceFilePath);
        }
        public void DbgLogFlow1(String msg,
                    [CallerLineNumber] int iCallingLineNumber = 0,
                    [CallerMemberName] string sCallingMethodName = "",
                    [CallerFilePath] string sSourceFilePath = "")
        {
            // DbgLogFlow1 through DbgLogFlow3 map one-to-one onto the plain LogFlow routines.
            Logging.LogFlow1(msg == "" ? "" : _clientComponentPrefix + msg, iCallingLineNumber, sCallingMethodName, sSourceFilePath);
        }
        public void DbgLogFlow2(String msg,
                    [CallerLineNumber] int iCallingLineNumber = 0,
                    [CallerMemberName] string sCallingMethodName = "",
                    [CallerFilePath] string sSourceFilePath = "")
        {
            // Same target as LogFlow2.
            Logging.LogFlow2(msg == "" ? "" : _clientComponentPrefix + msg, iCallingLineNumber, sCallingMethodName, sSourceFilePath);
        }
        public void DbgLogFlow3(String msg,
                    [CallerLineNumber] int iCallingLineNumber = 0,
                    [CallerMemberName] string sCallingMethodName = "",
                    [CallerFilePath] string sSourceFilePath = "")
        {
            // Same target as LogFlow3.
            Logging.LogFlow3(msg == "" ? "" : _clientComponentPrefix + msg, iCallingLineNumber, sCallingMethodName, sSourceFilePath);
        }
        public void JustLog1(String msg,
                    [CallerLineNumber] int iCallingLineNumber = 0,
                    [CallerMemberName] string sCallingMethodName = "",
                    [CallerFilePath] string sSourceFilePath = "")
        {
            // The Just variants also route to the plain Logging routines, so at this level
            // JustLog1, DbgLog1 and Log1 can be swapped for one another.
            Logging.Log1(msg == "" ? "" : _clientComponentPrefix + msg, iCallingLineNumber, sCallingMethodName, sSourceFilePath);
        }
        public void JustLog2(String msg,
                    [CallerLineNumber] int iCallingLineNumber = 0,
                    [CallerMemberName] string sCallingMethodName = "",
                    [CallerFilePath] string sSourceFilePath = "")
        {
            // Same target and arguments as Log2 and DbgLog2.
            Logging.Log2(msg == "" ? "" : _clientComponentPrefix + msg, iCallingLineNumber, sCallingMethodName, sSourceFilePath);
        }
        public void JustLog3(String msg,
                    [CallerLineNumber] int iCallingLineNumber = 0,
                    [CallerMemberName] string sCallingMethodName = "",
                    [CallerFilePath] string sSourceFilePath = "")
        {
            // Same target and arguments as Log3 and DbgLog3.
            Logging.Log3(msg == "" ? "" : _clientComponentPrefix + msg, iCallingLineNumber, sCallingMethodName, sSourceFilePath);
        }
        public void JustLog4(String msg,
                    [CallerLineNumber] int iCallingLineNumber = 0,
                    [CallerMemberName] string sCallingMethodName = "",
                    [CallerFilePath] string sSourceFilePath = "")
        {
            // Same target and arguments as Log4 and DbgLog4.
            Logging.Log4(msg == "" ? "" : _clientComponentPrefix + msg, iCallingLineNumber, sCallingMethodName, sSourceFilePath);
        }
        public void JustLogErr(String msg,
                    [CallerLineNumber] int iCallingLineNumber = 0,
                    [CallerMemberName] string sCallingMethodName = "",
                    [CallerFilePath] string sSourceFilePath = "")
        {
            // Same target and arguments as LogErr and DbgLogErr.
            Logging.LogErr(msg == "" ? "" : _clientComponentPrefix + msg, iCallingLineNumber, sCallingMethodName, sSourceFilePath);
        }
        public void JustLogFlow1(String msg,
                    [CallerLineNumber] int iCallingLineNumber = 0,
                    [CallerMemberName] string sCallingMethodName = "",
                    [CallerFilePath] string sSourceFilePath = "")
        {
            // JustLogFlow1 through JustLogFlow3 send to the same flow routines as their LogFlow
            // and DbgLogFlow counterparts.
            Logging.LogFlow1(msg == "" ? "" : _clientComponentPrefix + msg, iCallingLineNumber, sCallingMethodName, sSourceFilePath);
        }
        public void JustLogFlow2(String msg,
                    [CallerLineNumber] int iCallingLineNumber = 0,
                    [CallerMemberName] string sCallingMethodName = "",
                    [CallerFilePath] string sSourceFilePath = "")
        {
            // Same target as LogFlow2.
            Logging.LogFlow2(msg == "" ? "" : _clientComponentPrefix + msg, iCallingLineNumber, sCallingMethodName, sSourceFilePath);
        }
        public void JustLogFlow3(String msg,
                    [CallerLineNumber] int iCallingLineNumber = 0,
                    [CallerMemberName] string sCallingMethodName = "",
                    [CallerFilePath] string sSourceFilePath = "")
        {
            // Same target as LogFlow3.
            Logging.LogFlow3(msg == "" ? "" : _clientComponentPrefix + msg, iCallingLineNumber, sCallingMethodName, sSourceFilePath);
        }



        /////////////////////////////////////////////////////////////////////////
        // Pass-through wrappers around the "core" help routines (No Logging, just
        // checking).
        /////////////////////////////////////////////////////////////////////////
        public void DEBUG_MSG(String msg,
                                [CallerLineNumber] int iCallingLineNumber = 0,
                                [CallerMemberName] string sCallingMethodName = "",
                                [CallerFilePath] string sSourceFilePath = "")
        {
            // Goes to ObrefenDebug instead of Logging, keeping the same prefix rule and passing
            // the caller's location through.
            Obrefen.Printers.Extensions.Common.Utility.ObrefenDebug.DEBUG_MSG(msg == "" ? "" : _clientComponentPrefix + msg, iCallingLineNumber, sCallingMethodName, sSourceFilePath);
        }

        public void DEBUG_MSG_FOR(string sUserNameCommaSeparatedList,
                                    String msg,
                                    [CallerLineNumber] int iCallingLineNumber = 0,
                                    [CallerMemberName] string sCallingMethodName = "",
                                    [CallerFilePath] string sSourceFilePath = "")
        {
            // The user list is forwarded untouched, and only the message gets the component
            // prefix. How the comma-separated names are matched is left to ObrefenDebug.
            Obrefen.Printers.Extensions.Common.Utility.ObrefenDebug.DEBUG_MSG_FOR(sUserNameCommaSeparatedList, msg == "" ? "" : _clientComponentPrefix + msg, iCallingLineNumber, sCallingMethodName, sSourceFilePath);
        }

        public void DEBUG_ASSERT(bool bCondition,
                                    String msg,
                                    [CallerArgumentExpression("bCondition")] string sCondition = null,
                                    [CallerLineNumber] int iCallingLineNumber = 0,
                                    [CallerMemberName] string sCallingMethodName = "",
                                    [CallerFilePath] string sSourceFilePath = "")
        {
            // The compiler fills sCondition with the source text of the expression passed as
            // bCondition, for example "count > 0". It is forwarded so the report can show the
            // failing expression. If the compiler does not supply it, it keeps its null default.
            Obrefen.Printers.Extensions.Common.Utility.ObrefenDebug.DEBUG_ASSERT(bCondition, msg == "" ? "" : _clientComponentPrefix + msg, sCondition, iCallingLineNumber, sCallingMethodName, sSourceFilePath);
        }

        public void DEBUG_ASSERT_FOR(bool bCondition,
                                    string sUserNameCommaSeparatedList,
                                    String msg,
                                    [CallerArgumentExpression("bCondition")] string sCondition = null,
                                    [CallerLineNumber] int iCallingLineNumber = 0,
                                    [CallerMemberName] string sCallingMethodName = "",
                                    [CallerFilePath] string sSourceFilePath = "")
        {
            // Only the message is prefixed. The condition, its captured text and the user list are
            // forwarded as received.
            Obrefen.Printers.Extensions.Common.Utility.ObrefenDebug.DEBUG_ASSERT_FOR(bCondition, 
                                sUserNameCommaSeparatedList, msg == "" ? "" : _clientComponentPrefix + msg,
                                sCondition, iCallingLineNumber, sCallingMethodName, sSourceFilePath);
        }

        /// <summary>
        /// msg defaults to empty, so Assert(x) forwards an empty, unprefixed message, and only the
        /// captured condition text identifies the check.
        /// </summary>
        public void Assert(bool bCondition,
                                    String msg = "",
                                    [CallerArgumentExpression("bCondition")] string sCondition = null,
                                    [CallerLineNumber] int iCallingLineNumber = 0,
                                    [CallerMemberName] string sCallingMethodName = "",
                                    [CallerFilePath] string sSourceFilePath = "")
        {
            Obrefen.Printers.Extensions.Common.Utility.ObrefenDebug.Assert(bCondition, msg == "" ? "" : _clientComponentPrefix + msg, sCondition, iCallingLineNumber, sCallingMethodName, sSourceFilePath);
        }

        /// <summary>
        /// Takes the same arguments as Assert. With the default empty message, no component name is
        /// attached to the report.
        /// </summary>
        public bool Verify(bool bCondition, 
                                    String msg = "",
                                    [CallerArgumentExpression("bCondition")] string sCondition = null,
                                    [CallerLineNumber] int iCallingLineNumber = 0,
                                    [CallerMemberName] string sCallingMethodName = "",
                                    [CallerFilePath] string sSourceFilePath = "")
        {
            // This returns the result of ObrefenDebug.Verify so callers can branch on it, as
            // GetInstance in XmlConfigLogger does.
            return Obrefen.Printers.Extensions.Common.Utility.ObrefenDebug.Verify(bCondition, msg == "" ? "" : _clientComponentPrefix + msg, sCondition, iCallingLineNumber, sCallingMethodName, sSourceFilePath);
        }

        public void Unreachable(String msg = "", [CallerLineNumber] int iCallingLineNumber = 0,
                                    [CallerMemberName] string sCallingMethodName = "",
                                    [CallerFilePath] string sSourceFilePath = "")
        {
            // This is the only wrapper that adds the prefix without checking for an empty message.
            // Unreachable() therefore forwards the prefix by itself, for example "XmlConfigCore:
            // ", or an empty string for an unnamed logger.
            Obrefen.Printers.Extensions.Common.Utility.ObrefenDebug.Unreachable(_clientComponentPrefix + msg, iCallingLineNumber, sCallingMethodName, sSourceFilePath);
        }

    } // class
} // namespace
