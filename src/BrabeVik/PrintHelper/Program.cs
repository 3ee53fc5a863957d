/*
 * Runs a headless helper process that is launched with three arguments, the third of which is an
 * instance number. Instance 200 starts the XML configuration service and lets Main return. Any
 * other number starts a background thread that reads messages from a named pipe, while the main
 * STA thread runs a Windows Forms message loop with no window until Application.Exit is called.
 * The pipe thread hands each request to a pool task, which invokes a public method of
 * AppServiceMethods by name through reflection and sends a success or failure ValueSet back over
 * the same pipe. A quit message, a pipe failure or the end of the session waits for in-flight
 * tasks and then stops the message loop.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Forms;
using Windows.Foundation.Collections;     // for ValueSet
using Microsoft.Win32;                    // For SystemEvents

using Obrefen.Printers.Extensions.StoreApp.Utility.AppService;
using Obrefen.Printers.Extensions.Common.Utility;
using System.Threading;

using System.Reflection;
using System.Runtime.CompilerServices;


namespace BrabeVik.PrintHelper
{
    internal class Program
    {
        /// <summary>
        /// Parsed from the third command-line argument. It selects between the XML config path and
        /// the pipe path, is passed to the pipe client, and appears in every log message.
        /// </summary>
        internal static int _instanceNumber = 0;
        /// <summary>
        /// Runs AppServiceThreadProc. Because IsBackground is set, this thread does not keep the
        /// process alive once Main returns.
        /// </summary>
        private static Thread _appServiceThread = null;
        /// <summary>
        /// Set only on the XML config path; the session-ending handler shuts the service down only
        /// when this is non-null.
        /// </summary>
        private static XmlConfigService xmlConfigService = null;

        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        /// <param name="args">Command line arguments</param>
        [STAThread]
        static int Main(string[] args)
        {
            // With any other argument count, Main does no work and returns 0 at once.
            if (args.Length == 3)
            {
                // On a parse failure, TryParse leaves _instanceNumber at 0 and the failure is
                // reported through ObrefenDebug.Unreachable instead of any work starting.
                if (int.TryParse(args[2], out _instanceNumber))
                {
                    // Subscribed before either path starts, so a logoff or shutdown during the run
                    // can drain workers and end the message loop.
                    SystemEvents.SessionEnding += SystemEvents_SessionEnding;
                    Logging.LogFlow1(string.Format("[PrtHlp] Launched for Store App/Bkg Task instance # {0}.", _instanceNumber));

                    // For example, a third argument of "200" takes this branch, and "3" starts the
                    // pipe thread instead.
                    if (_instanceNumber == 200)
                    {
                        xmlConfigService = new Obrefen.Printers.Extensions.StoreApp.Utility.AppService.XmlConfigService();
                        // After this call returns, Main falls through to the handler removal and
                        // returns 0; no message loop runs for this instance.
                        xmlConfigService.StartXmlConfigServiceIfNotAlreadyRunning();
                        // This is a 'headless' operation.

                        Logging.LogFlow1(string.Format("[PrtHlp] Exiting XML Config instance # {0}.", _instanceNumber));
                    }
                    else
                    {
                        // PrintHelper
                        _appServiceThread = new Thread(AppServiceThreadProc);
                        _appServiceThread.IsBackground = true;
                        _appServiceThread.Start(); // Start a new thread to listen for Store App requests

                        // Application.Run with no form pumps messages on this STA thread and
                        // returns only after Application.Exit. Both SystemEvents_SessionEnding and
                        // the end of AppServiceThreadProc call Application.Exit.
                        Application.Run(); // Hate to use "Winforms" ugh. But... Not sure what else to use as this is headless and no access to GUI's
                    }    
                }
                else
                {
                    ObrefenDebug.Unreachable("BrabeVik.PrintHelper Main() did not receive and instance number.");
                }
            }
            // Reached after the message loop ends, after the XML config path, or after a failed
            // parse; Main returns 0 in every case.
            SystemEvents.SessionEnding -= SystemEvents_SessionEnding;
            return 0;
        }

        /// <summary>
        /// The steps run in a fixed order: the XML service shuts down first, then in-flight request
        /// tasks are awaited, and only then does the message loop stop. This order keeps Main from
        /// returning while responses are still being sent.
        /// </summary>
        static private void SystemEvents_SessionEnding(object sender, SessionEndingEventArgs e)
        {
            // Unsubscribing first means this handler is not invoked again if the session end is
            // signalled a second time.
            SystemEvents.SessionEnding -= SystemEvents_SessionEnding;

            // We are NOT doing any dynamic configuration during shutdown!
            if (xmlConfigService != null)
            {
                Logging.LogFlow1(
                    string.Format("[PrtHlp] SessionEnding Reason: {0} - Shutdown XML Config Service...",
                    e.Reason));
                xmlConfigService.ShutdownXmlConfigService();
            }

            Logging.LogFlow1(
                string.Format("[PrtHlp] SessionEnding Reason: {0} - Call WaitForAllBackgroundWorkerTasksToComplete...",
                e.Reason));
            BackgroundWorkerTaskSynchronization.WaitForAllBackgroundWorkerTasksToComplete();

            Logging.LogFlow1(
                string.Format("[PrtHlp] SessionEnding Reason: {0} - Background Worker Tasks Completed. Calling Application.Exit()",
                e.Reason));
            Application.Exit();
        }

        /// <summary>
        /// Owns the pipe client for the whole life of the instance. Both the quit path and the
        /// exception path wait for worker tasks and then end the message loop on the main thread.
        /// </summary>
        static private void AppServiceThreadProc()
        {
            PrintHelperNamedPipeClient printHelperNamedPipeClient = null;

            try
            {
                Logging.Log1(string.Format("AppServiceThreadProc for instanceNumber {0}", _instanceNumber));
                printHelperNamedPipeClient = new PrintHelperNamedPipeClient(_instanceNumber);

                ObrefenDebug.PromptToAttachDebugger();

                bool fDone = false;

                while (!fDone)
                {
                    // Blocks until a message arrives and returns its text together with its packet
                    // header. Any exception thrown here ends the loop through the catch below.
                    var stringWasDataAndPrintHelperPacketHeader = printHelperNamedPipeClient.WaitForAndReadMessageString();
                    string stringWasData = stringWasDataAndPrintHelperPacketHeader.Item1;
                    // The header and request are declared inside the loop body, so each queued
                    // task captures this iteration's values rather than a variable shared across
                    // iterations.
                    PrintHelperPacketHeader printHelperPacketHeader = stringWasDataAndPrintHelperPacketHeader.Item2;

                    // The comparison is by string value against the client's quit text, so both
                    // ends of the pipe must use the same text.
                    if (stringWasData == printHelperNamedPipeClient.QuitMessageString)
                    {
                        Logging.LogFlow1(string.Format("[PrtHlp] Received Quit message for instanceNumber {0}. Exiting...", _instanceNumber));
                        fDone = true;

                        // Waits for tasks started by earlier messages before the loop ends; fDone
                        // is already set, so no further reads happen.
                        BackgroundWorkerTaskSynchronization.WaitForAllBackgroundWorkerTasksToComplete();
                    }
                    else
                    {
                        ValueSet xmlValueSetWasData =
                            printHelperNamedPipeClient.DeserializeValueSetFromXmlString(stringWasData);

                        AppServiceRequest appServiceRequest = new AppServiceRequest(xmlValueSetWasData);

                        // Each request runs on its own pool task so the read loop can go straight
                        // back to waiting on the pipe. Several requests may therefore be in
                        // progress at once, and their responses can go back in any order.
                        // The task is registered here, before it is queued, so that a quit
                        // message read next still waits for it; it unregisters in the finally
                        // block. This keeps the count used by
                        // WaitForAllBackgroundWorkerTasksToComplete balanced even when
                        // ProcessRequestPacket throws.
                        BackgroundWorkerTaskSynchronization.BackgroundWorkerTaskIsStarting();
                        var _ = Task.Run(() =>
                        {
                            try
                            {
                                // Start a new background worker task that will process this request
                                ProcessRequestPacket(printHelperNamedPipeClient, printHelperPacketHeader, appServiceRequest);
                            }
                            finally
                            {
                                BackgroundWorkerTaskSynchronization.BackgroundWorkerTaskIsCompleted();
                            }
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                // Check if pipe has been closed, or was never opened because the client could not
                // be constructed
                if (printHelperNamedPipeClient != null && printHelperNamedPipeClient.IsPipeConnected() && !printHelperNamedPipeClient.DidLastPipeReadFailDueToPipeClosed())
                {
                    // Reaching this branch means the pipe is still connected and the read did not
                    // fail because the other end closed it. The exception is therefore treated as
                    // a real failure: it is logged, asserted and sent to telemetry.
                    Logging.LogFlow1(
                        string.Format("[PrtHlp] Processing loop FAILED for instanceNumber {0}, TERMINATING: {1}",
                        _instanceNumber, ex.Message));

                    ObrefenDebug.Assert(
                        printHelperNamedPipeClient.IsPipeConnected(),
                        string.Format("PrintHelper named pipe processing loop failed for instanceNumber {0}, terminating: {1}", _instanceNumber, ex.Message));

                    string tempId = string.Format("InstanceNumber={0}", _instanceNumber);
                    // Sends the exception together with the instance number as an identifier,
                    // subject to whatever check TrackTraceIfAllowed applies.
                    TelemetryUtility.TrackTraceIfAllowed(202, ex, tempId);
                }
                else
                {
                    Logging.LogFlow1(string.Format("[PrtHlp] Named pipe has been closed for instanceNumber {0}. Exiting...", _instanceNumber));
                }

                // Workers may still be writing responses, so they are drained before the process
                // is told to exit.
                BackgroundWorkerTaskSynchronization.WaitForAllBackgroundWorkerTasksToComplete();
            }
            // Unsubscribed before exiting, so a session end signalled now does not start a second
            // drain and exit.
            SystemEvents.SessionEnding -= SystemEvents_SessionEnding;
            // Called from the pipe thread, this ends Application.Run on the main thread, after
            // which Main returns.
            Application.Exit();
        }

        /// <summary>
        /// Returns true when the requested method ran and its response was sent. Returns false when
        /// the method failed but the error response was sent. Rethrows when sending fails. Runs on
        /// a pool task, possibly alongside other calls that share the same pipe client.
        /// </summary>
        static internal bool ProcessRequestPacket(
            PrintHelperNamedPipeClient printHelperNamedPipeClient,
            PrintHelperPacketHeader printHelperPacketHeader,
            AppServiceRequest appServiceRequest)
        {
            FunctionDescription functionDescription = null;
            bool fSuccess = true;

            // Starts as empty strings, so any field the catch block does not fill (all of the
            // inner ones when there is no inner exception) stays empty.
            string exceptionMessage = "";
            string exceptionType = "";
            string exceptionHResult = "";
            string exceptionSource = "";
            string exceptionTargetSite = "";
            string exceptionStackTrace = "";
            string innerExceptionMessage = "";
            string innerExceptionType = "";
            string innerExceptionHResult = "";
            string innerExceptionSource = "";
            string innerExceptionTargetSite = "";
            string innerExceptionStackTrace = "";

            // Determine which method of AppServiceMethods was requested, invoke it,
            // and return the appropriate value from the ValueSet to the caller
            try
            {
                // Rebuilds the function name and its data from the request ValueSet. If this line
                // throws, functionDescription is still null in the failure path, which is why the
                // code below uses ?. on it.
                functionDescription = FunctionDescription.CreateFromValueSet(appServiceRequest.Message);

                Logging.LogFlow3(
                    string.Format("[PrtHlp] Received request for '{0}' for Msg# {1}. Invoking method...",
                        functionDescription.FunctionName, printHelperPacketHeader.MessageNumber));

                Type thisType = typeof(AppServiceMethods);
                // GetMethod(string) finds only public methods with that exact name. When none
                // exists it returns null and the Invoke call throws. When the name is overloaded
                // it throws AmbiguousMatchException. Both cases end in a failure response.
                MethodInfo theMethod = thisType.GetMethod(functionDescription.FunctionName);
                // A null target means the method must be static and accept (AppServiceRequest,
                // FunctionDescription). The success path builds the response from
                // functionDescription, so anything the method stores there is what the caller
                // receives.
                theMethod.Invoke(null, new object[] { appServiceRequest, functionDescription });  // Static method so we just pass null for object

                Logging.LogFlow3(
                    string.Format("[PrtHlp] '{0}' for Msg# {1} completed successfully, returning response...",
                        functionDescription.FunctionName, printHelperPacketHeader.MessageNumber));
            }
            catch (Exception e)
            {
                fSuccess = false;

                // Exceptions thrown inside the invoked method arrive wrapped in
                // TargetInvocationException, so the inner exception usually carries the method's
                // real error; that is why both levels are captured.
                exceptionMessage = e.Message;
                exceptionType = e.GetType().ToString();
                // The "X8" format writes the HResult as eight uppercase hex digits in two's
                // complement; for example, -2147024894 becomes 0x80070002.
                exceptionHResult = "0x" + e.HResult.ToString("X8");
                exceptionSource = e.Source;
                exceptionTargetSite = e.TargetSite?.ToString();
                exceptionStackTrace = e.StackTrace;

                if (e.InnerException != null)
                {
                    innerExceptionMessage = e.InnerException.Message;
                    innerExceptionType = e.InnerException.GetType().ToString();
                    innerExceptionHResult = "0x" + e.InnerException.HResult.ToString("X8");
                    innerExceptionSource = e.InnerException.Source;
                    innerExceptionTargetSite = e.InnerException.TargetSite?.ToString();
                    innerExceptionStackTrace = e.InnerException.StackTrace;
                }

                ObrefenDebug.Unreachable(
                    string.Format("BrabeVik.PrintHelper exception calling '" +
                        functionDescription?.FunctionName +
                        "': " + exceptionMessage)
                );

                Logging.LogErr(
                    string.Format(
                        "[PrtHlp] '{0}' for Msg# {1} FAILED! Sending error response...",
                        functionDescription?.FunctionName,
                        printHelperPacketHeader.MessageNumber));
            }

            try
            {
                if (fSuccess)
                {
                    // First create the AppServiceResponse (which is a ValueSet)
                    // and because it succeeded, create a linked portion if the response values are also included
                    ValueSet valueSet = functionDescription.ToValueSet();
                    // Setting the status after ToValueSet replaces any value already stored under
                    // that key.
                    valueSet[AppServiceMethods.keyStatus] = AppServiceMethods.valStatusSucceeded;

                    printHelperPacketHeader.IsRequest = false;
                    // Turns the request header into the response header in place. For example,
                    // ResponsePacketNumber 0 becomes 1, and IsFinalResponsePacket marks this
                    // single packet as the whole reply.
                    printHelperPacketHeader.ResponsePacketNumber += 1;
                    printHelperPacketHeader.IsFinalResponsePacket = true;
                    printHelperNamedPipeClient.SendMessageValueSet(printHelperPacketHeader, valueSet);
                }
                else
                {
                    // A fresh ValueSet is used, so the error response carries only the status and
                    // exception keys.
                    var valueSetResponse = new ValueSet();

                    printHelperPacketHeader.IsRequest = false;
                    printHelperPacketHeader.IsFinalResponsePacket = true;

                    valueSetResponse[AppServiceMethods.keyStatus] = AppServiceMethods.valStatusFailed;
                    valueSetResponse[AppServiceMethods.keyExceptionMessage] = exceptionMessage;
                    valueSetResponse[AppServiceMethods.keyExceptionType] = exceptionType;
                    valueSetResponse[AppServiceMethods.keyExceptionHResult] = exceptionHResult;
                    valueSetResponse[AppServiceMethods.keyExceptionSource] = exceptionSource;
                    valueSetResponse[AppServiceMethods.keyExceptionTargetSite] = exceptionTargetSite;
                    valueSetResponse[AppServiceMethods.keyExceptionStackTrace] = exceptionStackTrace;
                    // The inner-exception keys are added only when the inner exception supplied a
                    // non-empty message; an inner exception whose Message is empty is left out
                    // entirely.
                    if (!string.IsNullOrEmpty(innerExceptionMessage))
                    {
                        valueSetResponse[AppServiceMethods.keyInnerExceptionMessage] = innerExceptionMessage;
                        valueSetResponse[AppServiceMethods.keyInnerExceptionType] = innerExceptionType;
                        valueSetResponse[AppServiceMethods.keyInnerExceptionHResult] = innerExceptionHResult;
                        valueSetResponse[AppServiceMethods.keyInnerExceptionSource] = innerExceptionSource;
                        valueSetResponse[AppServiceMethods.keyInnerExceptionTargetSite] = innerExceptionTargetSite;
                        valueSetResponse[AppServiceMethods.keyInnerExceptionStackTrace] = innerExceptionStackTrace;
                    }
                    printHelperNamedPipeClient.SendMessageValueSet(printHelperPacketHeader, valueSetResponse);
                }
            }
            catch (Exception e)
            {
                // Reached when building or writing the response throws.
                fSuccess = false;

                // Once the quit message has been sent, the Unreachable report is skipped and the
                // send error is only logged.
                if (!printHelperNamedPipeClient.SentQuitMessage)
                {
                    ObrefenDebug.Unreachable(
                        string.Format("Terminating PrintHelper: Exception while attempting send the AppServiceResponse from '" +
                            functionDescription?.FunctionName +
                            "': " + e.Message)
                    );
                }

                // After logging, the exception is rethrown. It faults the pool task started in
                // AppServiceThreadProc, whose finally block still unregisters that task.
                Logging.LogErr(
                    string.Format(
                        "[PrtHlp] Exception while sending response for '{0}' for Msg# {1}. TERMINATING PrintHelper!",
                        functionDescription?.FunctionName,
                        printHelperPacketHeader.MessageNumber));

                // Get out of here!!! Something is wrong, we can no longer even send a reply.
                throw;
            }
            return fSuccess;
        }
    }
}
