// Stand-in for the store app: claims an instance number, creates the named pipe that PrintHelper
// connects to, starts "mono PrintHelper.exe", sends it the requests read from standard input (one a
// line: FunctionName Name=Value ...) through the project's own framing, prints the replies, then sends
// the quit string and returns PrintHelper's exit code.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Text;
using Obrefen.Printers.Extensions.Common.Utility;
using Obrefen.Printers.Extensions.StoreApp.Utility.AppService;
using Windows.Foundation.Collections;
using Windows.Storage;

namespace StoreApp
{
    internal sealed class StoreAppPipeServer : PrintHelperNamedPipeManagerBase
    {
        internal readonly NamedPipeServerStream Server;

        internal StoreAppPipeServer(string pipeName)
        {
            Server = new NamedPipeServerStream(pipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
            _pipeStream = Server;
        }
    }

    internal static class Program
    {
        internal static int Main(string[] args)
        {
            (StoreAppPipeServer pipe, Process printHelper, int instanceNumber) = LaunchPrintHelper();
            Console.WriteLine($"PrintHelper instance {instanceNumber} connected.");

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                if (line.Trim().Length > 0)
                {
                    FunctionDescription request = ParseRequest(line);
                    PrintReply(request.FunctionName, Send(pipe, instanceNumber, request));
                }
            }

            pipe.SentQuitMessage = true;
            pipe.SendMessageString(new PrintHelperPacketHeader(instanceNumber, pipe.GetNextMessageNumber(), 0, true), pipe.QuitMessageString);
            printHelper.WaitForExit();
            pipe.Server.Dispose();
            Console.WriteLine($"PrintHelper exited with {printHelper.ExitCode}.");
            return printHelper.ExitCode;
        }

        /// <summary>
        /// Claims an instance number, writes the settings PrintHelper reads, creates its pipe, starts
        /// it and waits for it to connect.
        /// </summary>
        internal static (StoreAppPipeServer pipe, Process printHelper, int instanceNumber) LaunchPrintHelper()
        {
            int instanceNumber = PrintHelperNamedPipeManagerBase.ClaimFirstAvailableInstanceNumberFromPool_MustCallFromMain();
            // Each app data folder is its own package, with its own pipes.
            string packageSid = "S-1-15-2-" + (uint)ApplicationData.Current.LocalFolder.Path.GetHashCode();
            ApplicationData.Current.LocalSettings.Values["PackageSid"] = packageSid;
            ApplicationData.Current.LocalSettings.Values["PrintHelperAdaptiveTimeout"] = 30;

            string pipeName = $@"Sessions\{Process.GetCurrentProcess().SessionId}\AppContainerNamedObjects\{packageSid}\PrintHelper_{instanceNumber}";
            var pipe = new StoreAppPipeServer(pipeName);

            string helper = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PrintHelper.exe");
            Process printHelper = Process.Start(new ProcessStartInfo("mono", $"\"{helper}\" StoreApp Launch {instanceNumber}") { UseShellExecute = false });
            pipe.Server.WaitForConnection();
            return (pipe, printHelper, instanceNumber);
        }

        internal static ValueSet Send(StoreAppPipeServer pipe, int instanceNumber, FunctionDescription request)
        {
            var header = new PrintHelperPacketHeader(instanceNumber, pipe.GetNextMessageNumber(), 0, true) { FunctionName = request.FunctionName };
            pipe.SendMessageValueSet(header, request.ToValueSet());
            return pipe.WaitForAndReadMessageValueSet(header.MessageNumber).messageValueSet;
        }

        /// <summary>
        /// "Name Arg=Value Arg="a value"": true/false become bool, whole numbers int, the rest (and
        /// every quoted value) string.
        /// </summary>
        internal static FunctionDescription ParseRequest(string line)
        {
            var tokens = new List<(string text, bool quoted)>();
            var token = new StringBuilder();
            bool inQuotes = false, quoted = false;
            for (int i = 0; i <= line.Length; i++)
            {
                char c = i < line.Length ? line[i] : ' ';
                if (inQuotes && c == '\\' && i + 1 < line.Length && line[i + 1] == '"')
                {
                    token.Append('"');
                    i++;
                }
                else if (c == '"')
                {
                    inQuotes = !inQuotes;
                    quoted = true;
                }
                else if (c == ' ' && !inQuotes)
                {
                    if (token.Length > 0 || quoted)
                    {
                        tokens.Add((token.ToString(), quoted));
                    }
                    token.Clear();
                    quoted = false;
                }
                else
                {
                    token.Append(c);
                }
            }

            var request = new FunctionDescription(tokens[0].text);
            foreach (var (text, isQuoted) in tokens.GetRange(1, tokens.Count - 1))
            {
                int equals = text.IndexOf('=');
                string name = text.Substring(0, equals), value = text.Substring(equals + 1);
                if (!isQuoted && bool.TryParse(value, out bool boolValue))
                {
                    request.AddArgByNameIfNotNull(name, boolValue);
                }
                else if (!isQuoted && int.TryParse(value, out int intValue))
                {
                    request.AddArgByNameIfNotNull(name, intValue);
                }
                else
                {
                    request.AddArgByNameIfNotNull(name, value);
                }
            }
            return request;
        }

        private static void PrintReply(string functionName, ValueSet reply)
        {
            string status = reply.TryGetValue("Status", out object s) ? (string)s : "(no status)";
            Console.WriteLine($"{functionName}: {status}");
            if (status == "Succeeded")
            {
                int numReturns = (int)reply["NumReturns"];
                for (int i = 0; i < numReturns; i++)
                {
                    Console.WriteLine($"  {reply[$"Return{i}_Name"]} = {reply[$"Return{i}_Value"]}");
                }
            }
            else
            {
                foreach (var field in reply)
                {
                    if (field.Key != "Status" && !field.Key.EndsWith("StackTrace"))
                    {
                        Console.WriteLine($"  {field.Key} = {field.Value}");
                    }
                }
            }
        }
    }
}
