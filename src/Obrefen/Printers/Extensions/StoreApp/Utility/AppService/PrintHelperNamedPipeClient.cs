using System;
using System.Diagnostics;
using System.IO.Pipes;
using System.Timers;
using Windows.Storage;
using Windows.System;
using Obrefen.Printers.Extensions.Common.Utility;
using BrabeVik.PrintHelper;

namespace Obrefen.Printers.Extensions.StoreApp.Utility.AppService
{
    /// <summary>
    /// Connects to the pipe named for this session, package SID and instance number. It polls every
    /// 2 s and exits the app once the pipe is disconnected.
    /// </summary>
    public class PrintHelperNamedPipeClient : PrintHelperNamedPipeManagerBase
    {
        protected int _instanceNumber;
        protected string _name;  

        public PrintHelperNamedPipeClient(int instanceNumber)
        {
            this._instanceNumber = instanceNumber;
            int sessionId = Process.GetCurrentProcess().SessionId;
            object packageSid = ApplicationData.Current.LocalSettings.Values["PackageSid"];
            _name = String.Format(@"Sessions\{0}\AppContainerNamedObjects\{1}\PrintHelper_{2}", sessionId, packageSid, this._instanceNumber);

            NamedPipeClientStream client = null;
            try
            {
                Logging.Log1($"Construct new NamedPipeClientStream({_name}) for instanceNumber {instanceNumber}");
                // With a package SID this name points into the app container's object namespace,
                // so it can reach the pipe created for this package.
                client = new NamedPipeClientStream(".", _name, PipeDirection.InOut, PipeOptions.Asynchronous);
                Logging.Log1($"Connect to client stream (timeout {AppServiceCommon.GetAppServiceTimeoutInSeconds() * 1000} ms) for instanceNumber {instanceNumber}");
                // If the connect fails, the failure is logged and _pipeStream stays null. The
                // timer below is still started; its ticks leave that case to the read loop.
                client.Connect(AppServiceCommon.GetAppServiceTimeoutInSeconds() * 1000);
                this._pipeStream = client;
                Logging.Log1($"Client stream connected for instanceNumber {instanceNumber}");
            }
            catch (Exception e)
            {
                ObrefenDebug.Unreachable($"[PrtHlp] PrintHelperNamedPipeClient Failed to connect to server within {AppServiceCommon.GetAppServiceTimeoutInSeconds()} sec: {e.Message}.");
                string propertiesString = $"InstanceNumber={this._instanceNumber}, AppServiceTimeout={AppServiceCommon.GetAppServiceTimeoutInSeconds()} sec.";
                TelemetryUtility.TrackTraceIfAllowed(201, e, propertiesString);
            }

            // DSIUWPMFC-14130: Add a timer to keep checking the connection state of pipe between spoolsv.exe and UWP.
            // Because spoolsv.exe will disable background task after running for 20 seconds when UWP gets suspended, so we're not able to listen 'OnDisconnected' event for the hooked object of 'BackgroundTaskRegistration'(see class CancellationTask).
            // Here we need to keep checking the connection state of pipe between spoolsv.exe and UWP.
            // Will check it every 2s via a backgroundTimer, and it's the same as PH v1.
            var timerInterval = 2000;
            // Polling is needed because the background task's disconnect event may not fire while
            // the app is suspended.
            var stateCheckTimer = new Timer(timerInterval);
            stateCheckTimer.AutoReset = true;
            stateCheckTimer.Elapsed += OnPipeCheckIntervalElapsed;
            stateCheckTimer.Start();
        }

        // DSIUWPMFC-14130: Add a timer to keep checking the connection state of pipe between spoolsv.exe and UWP.
        // Because spoolsv.exe will disable background task after running for 20 seconds when UWP gets suspended, so we're not able to listen 'OnDisconnected' event for the hooked object of 'BackgroundTaskRegistration'(see class CancellationTask).
        // Here we need to keep checking the connection state of pipe between spoolsv.exe and UWP.
        // Will check it every 2s via a backgroundTimer, and it's the same as PH v1.
        public void OnPipeCheckIntervalElapsed(Object state, ElapsedEventArgs e)
        {
            // A pipe that never connected (_pipeStream is null) is left to the read loop, which
            // exits, once its requests and traces are done, when it finds no pipe.
            if (this._pipeStream != null && !this._pipeStream.IsConnected)
            {
                ObrefenDebug.Unreachable($"PrintHelper instance #{this._instanceNumber} is exiting normally: The pipe has been closed by the UWP (it may have exited, suspended, etc.)");

                // Exits the Windows Forms message loop, which ends the helper once its peer is
                // gone.
                System.Windows.Forms.Application.Exit();
            }
        }
    }
}
