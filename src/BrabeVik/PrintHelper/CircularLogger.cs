/*
 * Keeps a size-capped log file that several instances, threads or processes can append to, and
 * forwards messages to the shared Logging and ObrefenDebug helpers. The constructor stores the
 * paths, opens a named mutex derived from the file path and trims an oversized file once.
 * _isLoggingAllowed gates every later file operation and, once a failure clears it, stays false
 * for the instance. The Log* methods append a stamped line through WriteToLog under that mutex and
 * also forward to Logging, while the Dbg*, JustLog* and assertion methods only forward. Trimming
 * happens only at construction, so the file can grow past the limit until the next instance is
 * built.
 */
using System;
using System.IO;
using System.Diagnostics;

using System.Threading;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using Obrefen.Printers.Extensions.Common.Utility;

namespace BrabeVik.PrintHelper
{
    /// <summary>
    /// This class contains the methods that manage saving and retrieving log messages in a circular log file. 
    /// To save one of these entries use WriteToLog, or write the various flavors of LogXXX as you see fit.
    /// </summary>
    public abstract class CircularLogger : ILoggingAndAssertions
    {
        /// <summary>
        /// Trim threshold shared by all instances: 4194304 is 4 × 1024 × 1024. A file larger than
        /// this at construction is cut to roughly its last 2097152 characters.
        /// </summary>
        protected static long logSizeLimitBytes = 4194304; // Default, 1024*1024*4 (4 Megabytes)

        /// <summary>
        /// Milliseconds that WaitOne waits for the log mutex before WriteToLog or TrimLogFile stops
        /// waiting.
        /// </summary>
        const int iMutexTimeout = 5000;
        /// <summary>
        /// Checked before every file operation and never set back to true after construction, so
        /// once cleared, the Log* methods only forward to Logging.
        /// </summary>
        protected bool _isLoggingAllowed; /* whether logging to the requested file was supported */
        /// <summary>
        /// Per-instance flag shared by WriteToLog and TrimLogFile: the first mutex timeout raises
        /// ObrefenDebug.Unreachable, and later ones only go to Logging.LogErr.
        /// </summary>
        private bool _fAssertedOnMutexTimeoutAlready;
        /// <summary>
        /// Same one-time pattern as the timeout flag, for abandoned-mutex waits.
        /// </summary>
        private bool _fAssertedOnAbandonedMutexAlready;
        protected string _clientComponentName; /* component requesting logging (such as the service name) */
        /// <summary>
        /// Created on demand by WriteToLog if it does not exist.
        /// </summary>
        protected string _logFolder; /* location where the log file should be stored */
        protected string _logFilePath; /* location where the log file should be stored */
        /// <summary>
        /// Each instance holds the mutex named for its own file; instances on the same file share
        /// it by name.
        /// </summary>
        protected Mutex _logFileMutex; /* mutex used to synchronize access to the log file */

        /// <summary>
        /// Native OS thread id, written into each stamped line next to the separate managed
        /// ManagedThreadId.
        /// </summary>
        [DllImport("kernel32.dll")]
        public static extern uint GetCurrentThreadId();

        /// <summary>
        /// The constructor for the CircularLogger class. 
        /// </summary>
        /// <param name="clientComponentName">Component name used within the actual log file to identify log messages written by this component (such as the services name).</param>
        /// <param name="logFolder">The folder name in which to save the log file.</param>
        /// <param name="logFilePath">The file path to save the log file.</param>
        public CircularLogger(string clientComponentName, string logFolder, string logFilePath)
        {
            // Any exception here, including a NullReferenceException from a null folder or path at
            // the Length checks, leaves the instance with logging disabled instead of failing
            // construction.
            try
            {
                _clientComponentName = clientComponentName;
                _logFolder = logFolder;
                _logFilePath = logFilePath;

                if ((_logFolder.Length > 0) && (_logFilePath.Length > 0)) /* only if a log path has been specified */
                {
                    // Set before PrepareMutex and TrimLogFile because both read it: a mutex
                    // failure clears it, and TrimLogFile then returns at once.
                    _isLoggingAllowed = true;

                    PrepareMutex(); /* prepare to write to the log file */
                    // Needs the mutex prepared on the previous line, since it takes the lock
                    // before rewriting the file.
                    TrimLogFile(); /* take care of any cleanup needed for the existing log file */
                }
                else
                {
                    ObrefenDebug.Unreachable("Failed to enable CircularLogger for " + clientComponentName + "! _logFolder=" + _logFolder + " and _logFilePath=" + _logFilePath);

                    // Only reached when both strings are non-null and at least one is empty; both
                    // paths are blanked so no half-set path remains.
                    _isLoggingAllowed = false;
                    _logFolder = "";
                    _logFilePath = "";
                }
            }
            catch (Exception exception)
            {
                ObrefenDebug.Unreachable("CircularLogger threw an exception: " + exception.Message);
                // Also echoed to the console, since the file log cannot be used.
                Console.WriteLine("CircularLogger threw an exception: " + exception.Message);
                _isLoggingAllowed = false; /* disable all logging! */
            }
        }

        #region underlyingsupport

        private string GetMutexName()
        {
            // Backslashes are replaced because a mutex name treats a backslash as a namespace
            // separator. Lowercasing makes paths that differ only in case share one mutex.
            // Example: C:\Logs\App.log becomes CircularLoggerMutex_c:/logs/app.log.
            string sMutexName1 = _logFilePath.Replace(@"\", "/");
            string sMutexName2 = "CircularLoggerMutex_" + sMutexName1.ToLowerInvariant();
            return sMutexName2;
        }

        private void PrepareMutex()
        {
            try
            {
                bool bAlreadyExists = false;
                // Not initially owned, so construction never holds the lock. If another instance
                // or process already created a mutex with this name, this handle refers to the
                // same kernel object, which is what serializes writers of one file; bAlreadyExists
                // is not read.
                _logFileMutex = new Mutex(false, GetMutexName(), out bAlreadyExists);
            }
            catch (Exception exception)
            {
                // A failure here leaves _logFileMutex null, but clearing the flag below keeps
                // WriteToLog and TrimLogFile from touching it.
                ObrefenDebug.Unreachable("Exception caught creating the mutex, " + GetMutexName() + ":" + exception.Message);
                _isLoggingAllowed = false; /* disable all logging! */
            }
        }
        #endregion

        #region ILogging implmentation support: public API for logging

        /// <summary>
        /// Returns the name given to the constructor, even when logging was disabled.
        /// </summary>
        public string ClientComponentName()
        {
            return _clientComponentName;
        }

        /// <summary>
        /// Log1 through LogFlow3 all write the message to the circular file as a Customer entry and
        /// then pass it to the matching Logging method. The compiler fills the caller-info
        /// parameters at the caller's call site, so Logging sees the caller's line, member and
        /// file, not this wrapper's.
        /// </summary>
        public void Log1(string msg, [CallerLineNumber] int iCallingLineNumber = 0, [CallerMemberName] string sCallingMethodName = "", [CallerFilePath] string sSourceFilePath = "")
        {
            WriteToLog(msg, LogEntryTypeEnum.Customer);
            Logging.Log1(msg, iCallingLineNumber, sCallingMethodName, sSourceFilePath);
        }

        public void Log2(string msg, [CallerLineNumber] int iCallingLineNumber = 0, [CallerMemberName] string sCallingMethodName = "", [CallerFilePath] string sSourceFilePath = "")
        {
            WriteToLog(msg, LogEntryTypeEnum.Customer);
            Logging.Log2(msg, iCallingLineNumber, sCallingMethodName, sSourceFilePath);
        }

        public void Log3(string msg, [CallerLineNumber] int iCallingLineNumber = 0, [CallerMemberName] string sCallingMethodName = "", [CallerFilePath] string sSourceFilePath = "")
        {
            WriteToLog(msg, LogEntryTypeEnum.Customer);
            Logging.Log3(msg, iCallingLineNumber, sCallingMethodName, sSourceFilePath);
        }

        public void Log4(string msg, [CallerLineNumber] int iCallingLineNumber = 0, [CallerMemberName] string sCallingMethodName = "", [CallerFilePath] string sSourceFilePath = "")
        {
            WriteToLog(msg, LogEntryTypeEnum.Customer);
            Logging.Log4(msg, iCallingLineNumber, sCallingMethodName, sSourceFilePath);
        }

        public void LogErr(string msg, [CallerLineNumber] int iCallingLineNumber = 0, [CallerMemberName] string sCallingMethodName = "", [CallerFilePath] string sSourceFilePath = "")
        {
            WriteToLog(msg, LogEntryTypeEnum.Customer);
            Logging.LogErr(msg, iCallingLineNumber, sCallingMethodName, sSourceFilePath);
        }

        public void LogFlow1(string msg, [CallerLineNumber] int iCallingLineNumber = 0, [CallerMemberName] string sCallingMethodName = "", [CallerFilePath] string sSourceFilePath = "")
        {
            WriteToLog(msg, LogEntryTypeEnum.Customer);
            Logging.LogFlow1(msg, iCallingLineNumber, sCallingMethodName, sSourceFilePath);
        }

        public void LogFlow2(string msg, [CallerLineNumber] int iCallingLineNumber = 0, [CallerMemberName] string sCallingMethodName = "", [CallerFilePath] string sSourceFilePath = "")
        {
            WriteToLog(msg, LogEntryTypeEnum.Customer);
            Logging.LogFlow2(msg, iCallingLineNumber, sCallingMethodName, sSourceFilePath);
        }

        public void LogFlow3(string msg, [CallerLineNumber] int iCallingLineNumber = 0, [CallerMemberName] string sCallingMethodName = "", [CallerFilePath] string sSourceFilePath = "")
        {
            WriteToLog(msg, LogEntryTypeEnum.Customer);
            Logging.LogFlow3(msg, iCallingLineNumber, sCallingMethodName, sSourceFilePath);
        }

        /// <summary>
        /// The DbgLog and JustLog families only forward to Logging and never touch the circular
        /// file; in this class the two families behave identically.
        /// </summary>
        public void DbgLog1(string msg, [CallerLineNumber] int iCallingLineNumber = 0, [CallerMemberName] string sCallingMethodName = "", [CallerFilePath] string sSourceFilePath = "")
        {
            Logging.Log1(msg, iCallingLineNumber, sCallingMethodName, sSourceFilePath);
        }

        public void DbgLog2(string msg, [CallerLineNumber] int iCallingLineNumber = 0, [CallerMemberName] string sCallingMethodName = "", [CallerFilePath] string sSourceFilePath = "")
        {
            Logging.Log2(msg, iCallingLineNumber, sCallingMethodName, sSourceFilePath);
        }

        public void DbgLog3(string msg, [CallerLineNumber] int iCallingLineNumber = 0, [CallerMemberName] string sCallingMethodName = "", [CallerFilePath] string sSourceFilePath = "")
        {
            Logging.Log3(msg, iCallingLineNumber, sCallingMethodName, sSourceFilePath);
        }

        public void DbgLog4(string msg, [CallerLineNumber] int iCallingLineNumber = 0, [CallerMemberName] string sCallingMethodName = "", [CallerFilePath] string sSourceFilePath = "")
        {
            Logging.Log4(msg, iCallingLineNumber, sCallingMethodName, sSourceFilePath);
        }

        public void DbgLogErr(string msg, [CallerLineNumber] int iCallingLineNumber = 0, [CallerMemberName] string sCallingMethodName = "", [CallerFilePath] string sSourceFilePath = "")
        {
            Logging.LogErr(msg, iCallingLineNumber, sCallingMethodName, sSourceFilePath);
        }

        public void DbgLogFlow1(string msg, [CallerLineNumber] int iCallingLineNumber = 0, [CallerMemberName] string sCallingMethodName = "", [CallerFilePath] string sSourceFilePath = "")
        {
            Logging.LogFlow1(msg, iCallingLineNumber, sCallingMethodName, sSourceFilePath);
        }

        public void DbgLogFlow2(string msg, [CallerLineNumber] int iCallingLineNumber = 0, [CallerMemberName] string sCallingMethodName = "", [CallerFilePath] string sSourceFilePath = "")
        {
            Logging.LogFlow2(msg, iCallingLineNumber, sCallingMethodName, sSourceFilePath);
        }

        public void DbgLogFlow3(string msg, [CallerLineNumber] int iCallingLineNumber = 0, [CallerMemberName] string sCallingMethodName = "", [CallerFilePath] string sSourceFilePath = "")
        {
            Logging.LogFlow3(msg, iCallingLineNumber, sCallingMethodName, sSourceFilePath);
        }

        public void JustLog1(string msg, [CallerLineNumber] int iCallingLineNumber = 0, [CallerMemberName] string sCallingMethodName = "", [CallerFilePath] string sSourceFilePath = "")
        {
            Logging.Log1(msg, iCallingLineNumber, sCallingMethodName, sSourceFilePath);
        }

        public void JustLog2(string msg, [CallerLineNumber] int iCallingLineNumber = 0, [CallerMemberName] string sCallingMethodName = "", [CallerFilePath] string sSourceFilePath = "")
        {
            Logging.Log2(msg, iCallingLineNumber, sCallingMethodName, sSourceFilePath);
        }

        public void JustLog3(string msg, [CallerLineNumber] int iCallingLineNumber = 0, [CallerMemberName] string sCallingMethodName = "", [CallerFilePath] string sSourceFilePath = "")
        {
            Logging.Log3(msg, iCallingLineNumber, sCallingMethodName, sSourceFilePath);
        }

        public void JustLog4(string msg, [CallerLineNumber] int iCallingLineNumber = 0, [CallerMemberName] string sCallingMethodName = "", [CallerFilePath] string sSourceFilePath = "")
        {
            Logging.Log4(msg, iCallingLineNumber, sCallingMethodName, sSourceFilePath);
        }

        public void JustLogErr(string msg, [CallerLineNumber] int iCallingLineNumber = 0, [CallerMemberName] string sCallingMethodName = "", [CallerFilePath] string sSourceFilePath = "")
        {
            Logging.LogErr(msg, iCallingLineNumber, sCallingMethodName, sSourceFilePath);
        }

        public void JustLogFlow1(string msg, [CallerLineNumber] int iCallingLineNumber = 0, [CallerMemberName] string sCallingMethodName = "", [CallerFilePath] string sSourceFilePath = "")
        {
            Logging.LogFlow1(msg, iCallingLineNumber, sCallingMethodName, sSourceFilePath);
        }

        public void JustLogFlow2(string msg, [CallerLineNumber] int iCallingLineNumber = 0, [CallerMemberName] string sCallingMethodName = "", [CallerFilePath] string sSourceFilePath = "")
        {
            Logging.LogFlow2(msg, iCallingLineNumber, sCallingMethodName, sSourceFilePath);
        }

        public void JustLogFlow3(string msg, [CallerLineNumber] int iCallingLineNumber = 0, [CallerMemberName] string sCallingMethodName = "", [CallerFilePath] string sSourceFilePath = "")
        {
            Logging.LogFlow3(msg, iCallingLineNumber, sCallingMethodName, sSourceFilePath);
        }

        #endregion ILoggingAndAssertions

        #region Assertion implementation support

        /// <summary>
        /// The assertion helpers are pass-throughs to ObrefenDebug carrying the caller's info; they
        /// write nothing to the circular file.
        /// </summary>
        public void DEBUG_MSG(string msg, [CallerLineNumber] int iCallingLineNumber = 0, [CallerMemberName] string sCallingMethodName = "", [CallerFilePath] string sSourceFilePath = "")
        {
            ObrefenDebug.DEBUG_MSG(msg, iCallingLineNumber, sCallingMethodName, sSourceFilePath);
        }

        public void DEBUG_MSG_FOR(string sUserNameCommaSeparatedList, string msg, [CallerLineNumber] int iCallingLineNumber = 0, [CallerMemberName] string sCallingMethodName = "", [CallerFilePath] string sSourceFilePath = "")
        {
            ObrefenDebug.DEBUG_MSG_FOR(sUserNameCommaSeparatedList, msg, iCallingLineNumber, sCallingMethodName, sSourceFilePath);
        }

        /// <summary>
        /// CallerArgumentExpression fills sCondition with the source text of the expression passed
        /// as bCondition.
        /// </summary>
        public void DEBUG_ASSERT(bool bCondition, string msg, [CallerArgumentExpression("bCondition")] string sCondition = null, [CallerLineNumber] int iCallingLineNumber = 0, [CallerMemberName] string sCallingMethodName = "", [CallerFilePath] string sSourceFilePath = "")
        {
            ObrefenDebug.DEBUG_ASSERT(bCondition, msg, sCondition, iCallingLineNumber, sCallingMethodName, sSourceFilePath);
        }

        public void DEBUG_ASSERT_FOR(bool bCondition, string sUserNameCommaSeparatedList, string msg, [CallerArgumentExpression("bCondition")] string sCondition = null, [CallerLineNumber] int iCallingLineNumber = 0, [CallerMemberName] string sCallingMethodName = "", [CallerFilePath] string sSourceFilePath = "")
        {
            ObrefenDebug.DEBUG_ASSERT_FOR(bCondition, sUserNameCommaSeparatedList, msg, sCondition, iCallingLineNumber, sCallingMethodName, sSourceFilePath);
        }

        public void Assert(bool bCondition, string msg = "", [CallerArgumentExpression("bCondition")] string sCondition = null, [CallerLineNumber] int iCallingLineNumber = 0, [CallerMemberName] string sCallingMethodName = "", [CallerFilePath] string sSourceFilePath = "")
        {
            ObrefenDebug.Assert(bCondition, msg, sCondition, iCallingLineNumber, sCallingMethodName, sSourceFilePath);
        }

        /// <summary>
        /// Returns whatever ObrefenDebug.Verify returns for the condition.
        /// </summary>
        public bool Verify(bool bCondition, string msg = "", [CallerArgumentExpression("bCondition")] string sCondition = null, [CallerLineNumber] int iCallingLineNumber = 0, [CallerMemberName] string sCallingMethodName = "", [CallerFilePath] string sSourceFilePath = "")
        {
            bool bNonFatalCondition = ObrefenDebug.Verify(bCondition, msg, sCondition, iCallingLineNumber, sCallingMethodName, sSourceFilePath);
            return bNonFatalCondition;
        }

        public void Unreachable(string msg = "", [CallerLineNumber] int iCallingLineNumber = 0, [CallerMemberName] string sCallingMethodName = "", [CallerFilePath] string sSourceFilePath = "")
        {
            ObrefenDebug.Unreachable(msg, iCallingLineNumber, sCallingMethodName, sSourceFilePath);
        }

        #endregion Assertion

        /// <summary>
        /// This method writes a message to the circular log file (without line breaks).
        /// </summary>
        /// <param name="msg">The message to write to the log file (without line breaks).</param>
        private void WriteToLog(string msg, LogEntryTypeEnum eLogEntryType)
        {
            // With logging disabled the message is dropped entirely: it is neither written to the
            // file nor echoed to the console.
            if (_isLoggingAllowed)
            {
                try
                {
                    // Tracks whether this call owns the mutex, so ReleaseMutex runs only after a
                    // successful or abandoned wait; releasing a mutex the thread does not own
                    // throws.
                    bool bOurMutex = false;

                    try
                    {
                        // WaitOne returns false after iMutexTimeout ms. The write below still
                        // happens in that case, just without the lock, and no release follows.
                        bOurMutex = _logFileMutex.WaitOne(iMutexTimeout);
                        if (!bOurMutex)
                        {
                            if (!_fAssertedOnMutexTimeoutAlready)
                            {
                                ObrefenDebug.Unreachable(string.Format("CircularLogger, {0}, mutex wait timed out ({1}ms)", _clientComponentName, iMutexTimeout));
                                _fAssertedOnMutexTimeoutAlready = true;
                            }
                            else
                            {
                                Logging.LogErr(string.Format("CircularLogger, {0}, mutex wait timed out ({1}ms)", _clientComponentName, iMutexTimeout));
                            }
                        }
                    }
                    catch (System.Threading.AbandonedMutexException exc)
                    {
                        // An abandoned mutex means a previous owner thread or process ended
                        // without releasing it. Ownership still passes to this thread, so it must
                        // be released below.
                        bOurMutex = true; /* The WaitOne call has succeeded, and the current thread has acquired ownership of the mutex. */
                        if (!_fAssertedOnAbandonedMutexAlready)
                        {
                            ObrefenDebug.Unreachable("CircularLogger, " + _clientComponentName + ", mutex abandoned exception (" + exc.Message + "). Attempting to recover.");
                            _fAssertedOnAbandonedMutexAlready = true;
                        }
                        else
                        {
                            Logging.LogErr("CircularLogger, " + _clientComponentName + ", mutex abandoned exception (" + exc.Message + "). Attempting to recover.");
                        }
                    }
                    catch (Exception exception)
                    {
                        // Any other wait failure turns file logging off for this instance for
                        // good, and this message is not written to the file.
                        ObrefenDebug.Unreachable("CircularLogger, " + _clientComponentName + ", mutex caught exception, " + exception.Message + ". Logging disabled!");
                        _isLoggingAllowed = false; /* disable all logging! */
                        _logFolder = "";
                        _logFilePath = "";
                    }

                    if (_isLoggingAllowed) /* might have changed in the previous step! */
                    {
                        try
                        {
                            // Checking the folder on every write lets logging continue if the
                            // folder is removed while the process runs.
                            if (!Directory.Exists(_logFolder))
                            {
                                Directory.CreateDirectory(_logFolder);
                            }

                            // Append mode. The writer is opened and disposed for every message, so
                            // no file handle is kept between calls.
                            using (System.IO.StreamWriter fs = new StreamWriter(_logFilePath, true))
                            {
                                // The echo happens before the line is built, so the console gets
                                // the bare message; if the file write then fails, the catch below
                                // echoes it a second time.
                                Console.WriteLine(msg);

                                // An empty message writes a blank line with no timestamp or
                                // component name.
                                if (msg.Length > 0)
                                {
                                    string sLogLine;

                                    if (_clientComponentName != "")
                                    {
                                        // Example for component Svc, process id 0x1a2b, native
                                        // thread 345, managed thread 7 and a Customer entry:
                                        // "MM/dd/yy HH:mm:ss.fff (001a2b:000345:007) Svc: hello".
                                        // A Debug entry would end "Svc DBG: hello".
                                        sLogLine = DateTime.Now.ToString("MM/dd/yy HH:mm:ss.fff")
                                        + " (" + Process.GetCurrentProcess().Id.ToString("x6")
                                        + ":" + GetCurrentThreadId().ToString("D6")
                                        + ":" + Thread.CurrentThread.ManagedThreadId.ToString("D3")
                                        + ") " + _clientComponentName
                                        + (eLogEntryType == LogEntryTypeEnum.Debug ? ksDebugBuildPrefix : ksCustomerBuildPrefix)
                                        + ": " + msg;
                                    }
                                    else
                                    {
                                        // Without a component name a shorter form is used: the
                                        // culture's general date/time in brackets, then the type
                                        // prefix, then ": " and the message.
                                        sLogLine = "[" + DateTime.Now.ToString("G") + "]"
                                            + (eLogEntryType == LogEntryTypeEnum.Debug ? ksDebugBuildPrefix : ksCustomerBuildPrefix)
                                            + ": " + msg;
                                    }

                                    fs.WriteLine(sLogLine);
                                }
                                else
                                {
                                    fs.WriteLine(msg);
                                }
                            }
                        }
                        catch
                        {
                            // Any file error, such as the file being locked, falls back to the
                            // console; the mutex is still released below.
                            Console.WriteLine(msg);
                        }

                        // When the wait threw a non-abandoned exception, bOurMutex stayed false,
                        // so skipping this block in that case leaves nothing owned.
                        if (bOurMutex)
                        {
                            _logFileMutex.ReleaseMutex();
                        }
                    }
                }
                catch
                {
                    // Last-resort fallback: an exception escaping the steps above, for instance
                    // from ReleaseMutex, still gets the message onto the console.
                    Console.WriteLine(msg);
                }
            }
        }

        /// <summary>
        /// Appended after the component name to mark the entry type: Debug entries read "Name DBG:
        /// msg", Customer entries "Name: msg".
        /// </summary>
        public readonly string ksDebugBuildPrefix = " DBG";
        public readonly string ksCustomerBuildPrefix = "";
        private enum LogEntryTypeEnum { Customer, Debug };

        /// <summary>
        /// This method check to see if the log file is over the size trimming limit, and trims it to half it's current size if needed.
        /// </summary>
        private void TrimLogFile()
        {
            // Checked only after the mutex is released at the end, because the closing Log1 call
            // takes the mutex again through WriteToLog.
            bool bLogTrimmed = false;

            // Nothing to do when logging is off or no log exists yet. The size is read before the
            // mutex is taken, so it reflects the file at that moment.
            if (!_isLoggingAllowed || !File.Exists(_logFilePath))
            {
                return;
            }

            FileInfo fileInfo = new FileInfo(_logFilePath);
            long sizeOfFile = fileInfo.Length;

            if (sizeOfFile > logSizeLimitBytes)
            {
                // Temporary copy next to the log, e.g. app.log.xrxold. It is the read source while
                // the original is rewritten.
                string sLogFilePathOld = _logFilePath + ".xrxold";
                bool bOurMutex = false;

                try
                {
                    // Same acquisition and one-time assertion handling as in WriteToLog; on
                    // timeout the trim still proceeds without the lock.
                    bOurMutex = _logFileMutex.WaitOne(iMutexTimeout);
                    if (!bOurMutex)
                    {
                        if (!_fAssertedOnMutexTimeoutAlready)
                        {
                            ObrefenDebug.Unreachable(string.Format("CircularLogger, {0}, mutex wait timed out ({1}ms) while trimming log file", _clientComponentName, iMutexTimeout));
                            _fAssertedOnMutexTimeoutAlready = true;
                        }
                        else
                        {
                            Logging.LogErr(string.Format("CircularLogger, {0}, mutex wait timed out ({1}ms) while trimming log file", _clientComponentName, iMutexTimeout));
                        }
                    }
                }
                catch (System.Threading.AbandonedMutexException exc)
                {
                    bOurMutex = true; /* The WaitOne call has succeeded, and the current thread has acquired ownership of the mutex. */
                    if (!_fAssertedOnAbandonedMutexAlready)
                    {
                        ObrefenDebug.Unreachable("CircularLogger, " + _clientComponentName + ", mutex abandoned exception (" + exc.Message + ") caught while trimming log file. Attempting to recover.");
                        _fAssertedOnAbandonedMutexAlready = true;
                    }
                    else
                    {
                        Logging.LogErr("CircularLogger, " + _clientComponentName + ", mutex abandoned exception (" + exc.Message + ") caught while trimming log file. Attempting to recover.");
                    }
                }
                catch (Exception exception)
                {
                    // Unlike a timeout, any other wait failure disables logging, so the rewrite,
                    // the cleanup and the closing "trimmed" entry are all skipped.
                    ObrefenDebug.Unreachable("CircularLogger, " + _clientComponentName + ", mutex caught exception, " + exception.Message + "caught while trimming log file. Logging disabled!");
                    _isLoggingAllowed = false; /* disable all logging! */
                    _logFolder = "";
                    _logFilePath = "";
                }

                if (_isLoggingAllowed) /* might have changed in the previous step! */
                {
                    try
                    {
                        // Number of characters to skip so that about half the limit remains.
                        // Example: a 5000000-byte file gives 5000000 - 2097152 = 2902848, so lines
                        // are dropped until the running count passes that. The count is characters
                        // plus one per line, so with CR/LF endings or multi-byte text the kept
                        // tail is only close to half the limit.
                        long lStartPosition = sizeOfFile - (logSizeLimitBytes / 2); /* halve the existing file */
                        long lCountBytes = 0;

                        // File.Copy without overwrite throws if a .xrxold file is already present.
                        // The catch below then skips the rewrite, and the delete after it removes
                        // that file.
                        File.Copy(_logFilePath, sLogFilePathOld);

                        using (StreamReader sr = new StreamReader(sLogFilePathOld))
                        {
                            // Opening without append truncates the original, so the copy is the
                            // only full version until the loop has rewritten the kept tail.
                            using (StreamWriter sw = new StreamWriter(_logFilePath))
                            {
                                string sLine;
                                while ((sLine = sr.ReadLine()) != null)
                                {
                                    lCountBytes += sLine.Length + 1; /* Line length + 1 for the CR/LF that is specific for the OS */

                                    // Whole lines only: the first kept line is the one whose end
                                    // crosses lStartPosition, so no line is cut in the middle.
                                    if (lCountBytes > lStartPosition)
                                    {
                                        sw.WriteLine(sLine);
                                    }
                                }

                                sw.Flush();
                                sw.Close();
                                sr.Close();
                            }
                        }

                        // Set only once the copy and rewrite have succeeded.
                        bLogTrimmed = true;
                    }
                    catch (Exception e)
                    {
                        // Errors go to the console only; the trim is then not reported in the log.
                        Console.WriteLine(e.Message);
                    }

                    try
                    {
                        // Runs whether or not the rewrite succeeded, so the .xrxold copy does not
                        // outlive this call unless the delete itself fails.
                        Logging.Log2("Deleting old log file: " + sLogFilePathOld);
                        File.Delete(sLogFilePathOld);
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine(ex.Message);
                    }

                    if (bOurMutex)
                    {
                        _logFileMutex.ReleaseMutex();
                    }
                }
            }

            if (bLogTrimmed)
            {
                // Goes through Log1, so the note lands in the freshly trimmed file with a normal
                // stamp and is also forwarded to Logging.
                Log1("Log file trimmed.");
            }
        }
    }
}
