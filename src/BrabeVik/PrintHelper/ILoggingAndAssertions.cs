/*
 * Declares the logging and assertion calls that client code makes. These are parallel families of
 * message methods (numbered levels, error and flow variants, repeated under Dbg and Just
 * prefixes), plus debug messages and checks. Every method ends in caller-information parameters,
 * so the compiler records the calling line, member and file at each call site. Checks also capture
 * their condition's source text. The interface fixes only signatures; how the families differ is
 * left to the implementing class.
 */
using System.Runtime.CompilerServices;

namespace BrabeVik.PrintHelper
{
    /// <summary>
    /// The optional defaults below take effect only when a call is compiled against this interface
    /// type, because C# takes default values from the static type used at the call.
    /// </summary>
    public interface ILoggingAndAssertions
    {
        /// <summary>
        /// Takes no input, so the returned name depends only on the implementing object.
        /// </summary>
        string ClientComponentName();

        void Log1(string msg, [CallerLineNumber] int iCallingLineNumber = 0, [CallerMemberName] string sCallingMethodName = "", [CallerFilePath] string sSourceFilePath = "");
        void Log2(string msg, [CallerLineNumber] int iCallingLineNumber = 0, [CallerMemberName] string sCallingMethodName = "", [CallerFilePath] string sSourceFilePath = "");
        void Log3(string msg, [CallerLineNumber] int iCallingLineNumber = 0, [CallerMemberName] string sCallingMethodName = "", [CallerFilePath] string sSourceFilePath = "");
        void Log4(string msg, [CallerLineNumber] int iCallingLineNumber = 0, [CallerMemberName] string sCallingMethodName = "", [CallerFilePath] string sSourceFilePath = "");
        void LogErr(string msg, [CallerLineNumber] int iCallingLineNumber = 0, [CallerMemberName] string sCallingMethodName = "", [CallerFilePath] string sSourceFilePath = "");

        /// <summary>
        /// Flow variants go to three levels while the plain numbered family goes to four.
        /// </summary>
        void LogFlow1(string msg, [CallerLineNumber] int iCallingLineNumber = 0, [CallerMemberName] string sCallingMethodName = "", [CallerFilePath] string sSourceFilePath = "");
        void LogFlow2(string msg, [CallerLineNumber] int iCallingLineNumber = 0, [CallerMemberName] string sCallingMethodName = "", [CallerFilePath] string sSourceFilePath = "");
        void LogFlow3(string msg, [CallerLineNumber] int iCallingLineNumber = 0, [CallerMemberName] string sCallingMethodName = "", [CallerFilePath] string sSourceFilePath = "");

        /// <summary>
        /// Mirrors Log1–Log4, LogErr and LogFlow1–3 one for one with identical parameters, so
        /// moving a call between families changes only its name.
        /// </summary>
        void DbgLog1(string msg, [CallerLineNumber] int iCallingLineNumber = 0, [CallerMemberName] string sCallingMethodName = "", [CallerFilePath] string sSourceFilePath = "");
        void DbgLog2(string msg, [CallerLineNumber] int iCallingLineNumber = 0, [CallerMemberName] string sCallingMethodName = "", [CallerFilePath] string sSourceFilePath = "");
        void DbgLog3(string msg, [CallerLineNumber] int iCallingLineNumber = 0, [CallerMemberName] string sCallingMethodName = "", [CallerFilePath] string sSourceFilePath = "");
        void DbgLog4(string msg, [CallerLineNumber] int iCallingLineNumber = 0, [CallerMemberName] string sCallingMethodName = "", [CallerFilePath] string sSourceFilePath = "");
        void DbgLogErr(string msg, [CallerLineNumber] int iCallingLineNumber = 0, [CallerMemberName] string sCallingMethodName = "", [CallerFilePath] string sSourceFilePath = "");

        void DbgLogFlow1(string msg, [CallerLineNumber] int iCallingLineNumber = 0, [CallerMemberName] string sCallingMethodName = "", [CallerFilePath] string sSourceFilePath = "");
        void DbgLogFlow2(string msg, [CallerLineNumber] int iCallingLineNumber = 0, [CallerMemberName] string sCallingMethodName = "", [CallerFilePath] string sSourceFilePath = "");
        void DbgLogFlow3(string msg, [CallerLineNumber] int iCallingLineNumber = 0, [CallerMemberName] string sCallingMethodName = "", [CallerFilePath] string sSourceFilePath = "");

        void DEBUG_MSG(string msg, [CallerLineNumber] int iCallingLineNumber = 0, [CallerMemberName] string sCallingMethodName = "", [CallerFilePath] string sSourceFilePath = "");
        /// <summary>
        /// Both leading parameters are plain strings, so swapping them still compiles; keep the
        /// list first and the message second.
        /// </summary>
        void DEBUG_MSG_FOR(string sUserNameCommaSeparatedList, string msg, [CallerLineNumber] int iCallingLineNumber = 0, [CallerMemberName] string sCallingMethodName = "", [CallerFilePath] string sSourceFilePath = "");
        /// <summary>
        /// sCondition receives the source text of the bCondition argument, e.g. DEBUG_ASSERT(count
        /// &gt; 0, "empty") yields "count &gt; 0". The attribute names that parameter by string, so
        /// renaming bCondition without updating "bCondition" stops the capture.
        /// </summary>
        void DEBUG_ASSERT(bool bCondition, string msg, [CallerArgumentExpression("bCondition")] string sCondition = null, [CallerLineNumber] int iCallingLineNumber = 0, [CallerMemberName] string sCallingMethodName = "", [CallerFilePath] string sSourceFilePath = "");
        void DEBUG_ASSERT_FOR(bool bCondition, string sUserNameCommaSeparatedList, string msg, [CallerArgumentExpression("bCondition")] string sCondition = null, [CallerLineNumber] int iCallingLineNumber = 0, [CallerMemberName] string sCallingMethodName = "", [CallerFilePath] string sSourceFilePath = "");

        void JustLog1(string msg, [CallerLineNumber] int iCallingLineNumber = 0, [CallerMemberName] string sCallingMethodName = "", [CallerFilePath] string sSourceFilePath = "");
        void JustLog2(string msg, [CallerLineNumber] int iCallingLineNumber = 0, [CallerMemberName] string sCallingMethodName = "", [CallerFilePath] string sSourceFilePath = "");
        void JustLog3(string msg, [CallerLineNumber] int iCallingLineNumber = 0, [CallerMemberName] string sCallingMethodName = "", [CallerFilePath] string sSourceFilePath = "");
        void JustLog4(string msg, [CallerLineNumber] int iCallingLineNumber = 0, [CallerMemberName] string sCallingMethodName = "", [CallerFilePath] string sSourceFilePath = "");
        void JustLogErr(string msg, [CallerLineNumber] int iCallingLineNumber = 0, [CallerMemberName] string sCallingMethodName = "", [CallerFilePath] string sSourceFilePath = "");

        void JustLogFlow1(string msg, [CallerLineNumber] int iCallingLineNumber = 0, [CallerMemberName] string sCallingMethodName = "", [CallerFilePath] string sSourceFilePath = "");
        void JustLogFlow2(string msg, [CallerLineNumber] int iCallingLineNumber = 0, [CallerMemberName] string sCallingMethodName = "", [CallerFilePath] string sSourceFilePath = "");
        void JustLogFlow3(string msg, [CallerLineNumber] int iCallingLineNumber = 0, [CallerMemberName] string sCallingMethodName = "", [CallerFilePath] string sSourceFilePath = "");

        /// <summary>
        /// Unlike DEBUG_ASSERT, msg defaults to an empty string, so Assert(x != null) alone is a
        /// complete call.
        /// </summary>
        void Assert(bool bCondition, string msg = "", [CallerArgumentExpression("bCondition")] string sCondition = null, [CallerLineNumber] int iCallingLineNumber = 0, [CallerMemberName] string sCallingMethodName = "", [CallerFilePath] string sSourceFilePath = "");
        /// <summary>
        /// Same inputs as Assert but returns a bool the caller can branch on, e.g. if
        /// (!Verify(list.Count &gt; 0)) return.
        /// </summary>
        bool Verify(bool bCondition, string msg = "", [CallerArgumentExpression("bCondition")] string sCondition = null, [CallerLineNumber] int iCallingLineNumber = 0, [CallerMemberName] string sCallingMethodName = "", [CallerFilePath] string sSourceFilePath = "");
        /// <summary>
        /// Takes no condition: reaching the call is itself the event reported.
        /// </summary>
        void Unreachable(string msg = "", [CallerLineNumber] int iCallingLineNumber = 0, [CallerMemberName] string sCallingMethodName = "", [CallerFilePath] string sSourceFilePath = "");
    }
}
