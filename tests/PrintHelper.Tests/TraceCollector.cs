/*
 * Collects the telemetry items the helper sends. It is an HTTP listener on a free loopback port,
 * and a background thread reads each post into Traces. RunHelperWithNoPipe starts the helper under
 * mono with an ingestion endpoint aimed at that port and blocks until it exits. Dispose closes the
 * listener, which ends the receive thread.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace PrintHelper.Tests
{
    /// <summary>
    /// Listens on this machine for what Application Insights' channel posts, and starts PrintHelper
    /// with APPLICATIONINSIGHTS_CONNECTION_STRING pointing at it.
    /// </summary>
    public sealed class TraceCollector : IDisposable
    {
        /// <summary>
        /// The HTTP listener that receives the helper's posts.
        /// </summary>
        private readonly HttpListener _listener = new HttpListener();
        /// <summary>
        /// The loopback port that both the listener prefix and the helper's connection string use.
        /// </summary>
        private readonly int _port;

        /// <summary>
        /// Every non-empty line of every request body, in arrival order. It is filled from the
        /// receive thread under a lock on the list.
        /// </summary>
        public List<string> Traces { get; } = new List<string>();

        public TraceCollector()
        {
            // Binding to port 0 makes the system pick a free port. The port number is read and the
            // socket released, so HttpListener can take the same number.
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            _port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            _listener.Prefixes.Add($"http://localhost:{_port}/");
            _listener.Start();
            new Thread(Receive) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Starts PrintHelper with the arguments "StoreApp Launch" and the given instance number.
        /// The environment variable sends its telemetry to this collector instead of a remote
        /// endpoint. Blocks until the helper exits and returns its exit code.
        /// </summary>
        public int RunHelperWithNoPipe(int instanceNumber)
        {
            string helper = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PrintHelper.exe");
            var startInfo = new ProcessStartInfo("mono", $"\"{helper}\" StoreApp Launch {instanceNumber}") { UseShellExecute = false };
            startInfo.EnvironmentVariables["APPLICATIONINSIGHTS_CONNECTION_STRING"] = $"InstrumentationKey=00000000-0000-0000-0000-000000000000;IngestionEndpoint=http://localhost:{_port}/";
            Process printHelper = Process.Start(startInfo);
            printHelper.WaitForExit();
            return printHelper.ExitCode;
        }

        /// <summary>
        /// Runs until the listener stops. GetContext throws once Dispose closes the listener, and
        /// that exception ends the thread.
        /// </summary>
        private void Receive()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = _listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                // Posts may be gzip-compressed, and the Content-Encoding header decides whether
                // the body is decompressed before reading.
                Stream body = context.Request.Headers["Content-Encoding"] == "gzip" ? new GZipStream(context.Request.InputStream, CompressionMode.Decompress) : context.Request.InputStream;
                // The body holds one item per line. Blank lines are dropped, so a trailing newline
                // adds no empty entry.
                foreach (string item in new StreamReader(body).ReadToEnd().Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    lock (Traces)
                    {
                        Traces.Add(item);
                    }
                }
                // Closing the response sends the reply, so the sender is not left waiting.
                context.Response.Close();
            }
        }

        public void Dispose() => _listener.Close();
    }
}
