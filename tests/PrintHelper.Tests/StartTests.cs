/*
 * Tests how the helper process starts, handles requests and exits. One path runs Program.Main
 * in-process, with requests fed through stdin. The other paths launch a separate helper and talk
 * to it over a pipe created by Program.LaunchPrintHelper. Each test uses its own AppDataFolder,
 * and each pipe test disposes pipe.Server so that the helper can exit.
 */
using System;
using System.IO;
using Obrefen.Printers.Extensions.Common.Utility;
using Obrefen.Printers.Extensions.StoreApp.Utility.AppService;
using StoreApp;
using Xunit;

namespace PrintHelper.Tests
{
    public class StartTests
    {
        [Fact]
        public void TheHelperAnswersEachRequestAndExitsZeroAfterTheQuit()
        {
            using (var appData = new AppDataFolder())
            {
                var output = new StringWriter();
                TextReader stdin = Console.In;
                TextWriter stdout = Console.Out;
                // Each stdin line is a method name followed by Name=Value arguments. The last line
                // uses an unknown root key, so the job fails with an inner exception.
                Console.SetIn(new StringReader(
                    "ReadRegistryValue RootName=HKEY_CURRENT_USER SubkeyName=Software\\PrintHelperTests ValueName=v DefaultValue=none\n" +
                    "NoSuchMethod\n" +
                    "EnumerateRegistryValueStrings RootName=HKEY_BOGUS SubkeyName=x\n"));
                Console.SetOut(output);
                int exitCode;
                try
                {
                    // Main runs until stdin is used up. Console is restored in finally so that a
                    // failure here leaves no redirected streams for other tests.
                    exitCode = StoreApp.Program.Main(new string[0]);
                }
                finally
                {
                    Console.SetIn(stdin);
                    Console.SetOut(stdout);
                }

                string text = output.ToString();
                Assert.Equal(0, exitCode);
                // Each reply is printed as "Method: Status", followed by one indented "Name =
                // value" line for each return variable.
                Assert.Contains("ReadRegistryValue: Succeeded\n  CurrentValue = none", text);
                Assert.Contains("NoSuchMethod: Failed\n  ExceptionMessage = Object reference not set", text);
                Assert.Contains("EnumerateRegistryValueStrings: Failed", text);
                Assert.Contains("InnerExceptionMessage = Invalid root registry key name, 'HKEY_BOGUS'", text);
                // The helper also writes a log file into the app data folder, recording each
                // request it receives.
                Assert.Contains("[PrtHlp] Received request for 'ReadRegistryValue'", System.IO.File.ReadAllText(appData.File("PrintHelperUtilities.log")));
            }
        }

        [Fact]
        public void AfterTheQuitTheHelperStillRepliesToTheRequestAlreadyRunning()
        {
            using (new AppDataFolder())
            {
                var (pipe, printHelper, instanceNumber) = StoreApp.Program.LaunchPrintHelper();
                var request = new FunctionDescription("ReadXMLConfigurationProperties");
                request.AddArgByNameIfNotNull("FilePath", "/nonexistent/CommonConfiguration.xml");
                // The request and the quit message are sent back to back without waiting, so the
                // quit arrives while request 1 is still being handled.
                pipe.SendMessageValueSet(new PrintHelperPacketHeader(instanceNumber, 1, 0, true), request.ToValueSet());
                pipe.SendMessageString(new PrintHelperPacketHeader(instanceNumber, 2, 0, true), pipe.QuitMessageString);

                // The reply to request 1 must still come back as a final, non-request packet
                // before the helper exits with code 0.
                var (reply, header) = pipe.WaitForAndReadMessageValueSet(1);

                Assert.Equal("Succeeded", reply["Status"]);
                Assert.True(header.IsFinalResponsePacket && !header.IsRequest);
                Assert.True(printHelper.WaitForExit(30000));
                Assert.Equal(0, printHelper.ExitCode);
                pipe.Server.Dispose();
            }
        }

        [Fact]
        public void ARequestAndReplyLargerThanOneReadOfThePipeArriveWhole()
        {
            using (new AppDataFolder())
            {
                var (pipe, printHelper, instanceNumber) = StoreApp.Program.LaunchPrintHelper();
                // The 120000-character default value is too large for one read of the pipe, so the
                // request goes out in pieces and the reply comes back in pieces. The value read
                // back must equal it in full.
                string large = new string('x', 120000);
                var request = new FunctionDescription("ReadRegistryValue");
                request.AddArgByNameIfNotNull("RootName", "HKEY_CURRENT_USER");
                request.AddArgByNameIfNotNull("SubkeyName", @"Software\PrintHelperTests");
                request.AddArgByNameIfNotNull("ValueName", "v");
                request.AddArgByNameIfNotNull("DefaultValue", large);

                var reply = FunctionDescription.CreateFromValueSet(StoreApp.Program.Send(pipe, instanceNumber, request));

                Assert.Equal(large, reply.GetReturnVariableValueByName("CurrentValue"));
                pipe.Server.Dispose();
                Assert.True(printHelper.WaitForExit(30000));
            }
        }

        [Fact]
        public void TheHelperExitsWhenThePeerClosesThePipe()
        {
            using (new AppDataFolder())
            {
                var (pipe, printHelper, instanceNumber) = StoreApp.Program.LaunchPrintHelper();

                // The peer closes its end without sending a quit. The helper must detect this and
                // exit with code 0 within 30 seconds.
                pipe.Server.Dispose();

                Assert.True(printHelper.WaitForExit(30000));
                Assert.Equal(0, printHelper.ExitCode);
            }
        }

        [Fact]
        public void TheHelperExitsZeroWhenItsPipeClientCannotBeCreated()
        {
            using (var appData = new AppDataFolder())
            using (var collector = new TraceCollector())
            {
                // The damaged settings file and the missing pipe server both affect startup, yet
                // exit code 0 is still expected for instance 7.
                System.IO.File.WriteAllText(appData.File("LocalSettings.xml"), "damaged");

                Assert.Equal(0, collector.RunHelperWithNoPipe(7));
            }
        }
    }
}
