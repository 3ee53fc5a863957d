/*
 * Checks that the smart-card job takes the user name and domain from a certificate in the current
 * user's "My" store. A helper process is launched over its pipe before and after a card is
 * enrolled. XDG_CONFIG_HOME points into a temporary AppDataFolder for the whole test and is
 * cleared in the finally block, so later tests see the default location.
 */
using System;
using System.Diagnostics;
using System.IO;
using Obrefen.Printers.Extensions.Common.Utility;
using Windows.Foundation.Collections;
using Xunit;

namespace PrintHelper.Tests
{
    public class SmartCardJobTests
    {
        [Fact]
        public void TheUserAndDomainComeFromTheCardsCertificate()
        {
            using (var appData = new AppDataFolder())
            {
                // Mono keeps the key containers and the certificate store under XDG_CONFIG_HOME.
                Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", appData.File("config"));
                try
                {
                    // A certificate with an elliptic-curve key, which can't be the card's, is skipped.
                    Process.Start(new ProcessStartInfo("bash", "-c \"openssl req -x509 -newkey ec -pkeyopt ec_paramgen_curve:prime256v1 -nodes -keyout ec.key -out ec.pem -subj /CN=EC -days 30 " +
                        "&& openssl x509 -in ec.pem -outform DER -out ec.cer && certmgr -add -c My ec.cer\"") { UseShellExecute = false, WorkingDirectory = appData.Path }).WaitForExit();
                    // This read happens before enrollment, while the store holds only the
                    // elliptic-curve certificate. Both name fields are therefore expected to be
                    // empty ("Succeeded||").
                    string noCard = ReadUserNameAndDomainName();
                    string script = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../stubs/SmartCard/enroll-card.sh"));
                    // The enrollment script gets an e-mail-style name and a distinguished name
                    // whose DC parts make up the domain. The second read expects the part before
                    // '@' as the user and the dotted domain as the domain name.
                    Process enroll = Process.Start(new ProcessStartInfo("bash", $"\"{script}\" tuser@example.com \"/DC=com/DC=example/OU=People/CN=Test User\"") { UseShellExecute = false });
                    enroll.WaitForExit();

                    Assert.Equal("Succeeded||", noCard);
                    Assert.Equal("Succeeded|tuser|example.com", ReadUserNameAndDomainName());
                }
                finally
                {
                    Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", null);
                }
            }
        }

        /// <summary>
        /// Starts a helper, sends one request with no arguments and joins the reply's Status,
        /// UserName and DomainName with '|'. It disposes the server end of the pipe first and then
        /// waits for the helper to exit, so each call leaves no process behind.
        /// </summary>
        private static string ReadUserNameAndDomainName()
        {
            var (pipe, printHelper, instanceNumber) = StoreApp.Program.LaunchPrintHelper();
            ValueSet reply = StoreApp.Program.Send(pipe, instanceNumber, new FunctionDescription("ReadUserNameAndDomainNameFromSmartCard"));
            pipe.Server.Dispose();
            printHelper.WaitForExit();
            var result = FunctionDescription.CreateFromValueSet(reply);
            return reply["Status"] + "|" + result.GetReturnVariableValueByName("UserName") + "|" + result.GetReturnVariableValueByName("DomainName");
        }
    }
}
