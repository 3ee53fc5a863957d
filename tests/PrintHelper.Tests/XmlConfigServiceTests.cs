/*
 * Tests the XML configuration service in three ways. The service runs as a separate helper process
 * that watches the spooler folders, runs twice in-process to check that only one instance runs,
 * and is driven through the ShowParseErrors registry value. Results are polled from files the
 * service writes under LocalState: one status record per configured printer, a log and a triggers
 * folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.Win32;
using Obrefen.Printers.Extensions.StoreApp.Utility.AppService;
using Xunit;

namespace PrintHelper.Tests
{
    public class XmlConfigServiceTests
    {
        /// <summary>
        /// Finds every status record. There is one QueueConfiguration.xml.status file for each
        /// configured printer, in a per-printer subfolder of StatusTracking.
        /// </summary>
        private static string[] StatusRecords(AppDataFolder appData) =>
            Directory.GetFiles(appData.File("LocalState", "ObrefenPrintDriverConfiguration", "StatusTracking"), "QueueConfiguration.xml.status", SearchOption.AllDirectories);

        private static string Log(AppDataFolder appData) =>
            File.ReadAllText(appData.File("LocalState", "ObrefenPrintDriverConfiguration", "ObrefenPrintDriverConfiguration.log"));

        /// <summary>
        /// Polls the condition every 100 ms, up to 200 times (about 20 seconds). It then checks
        /// once more, so the result reflects the state after the last sleep.
        /// </summary>
        private static bool WaitFor(Func<bool> condition)
        {
            for (int i = 0; i < 200 && !condition(); i++)
            {
                Thread.Sleep(100);
            }
            return condition();
        }

        [Fact]
        public void Instance200ConfiguresEachPrinterAtStartAndEachPrinterAddedOrUpdated()
        {
            using (var appData = new AppDataFolder())
            {
                Directory.CreateDirectory(appData.File("Spooler", "Office"));
                Directory.CreateDirectory(appData.File("LocalState", "ObrefenPrintDriverConfiguration"));
                File.WriteAllText(appData.File("LocalState", "ObrefenPrintDriverConfiguration", "QueueConfiguration.xml"), "<QueueConfiguration/>");
                string helper = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PrintHelper.exe");
                // The third argument, 200, is the instance number that starts the configuration
                // service. The first two arguments are placeholders here.
                Process service = Process.Start(new ProcessStartInfo("mono", $"\"{helper}\" a b 200") { UseShellExecute = false });
                try
                {
                    // At start the only printer is "Office", so exactly one status record is
                    // expected.
                    Assert.True(WaitFor(() => Directory.Exists(appData.File("LocalState", "ObrefenPrintDriverConfiguration", "StatusTracking")) && StatusRecords(appData).Length == 1));
                    // Adding a printer folder while the service runs must produce a second record.
                    Directory.CreateDirectory(appData.File("Spooler", "Lab"));
                    Assert.True(WaitFor(() => StatusRecords(appData).Length == 2));
                    // Writing Port.txt counts as an update to "Office".
                    File.WriteAllText(appData.File("Spooler", "Office", "Port.txt"), "10.0.0.1\n1\npublic\n");
                    // Splitting on the marker gives one more piece than there are matches. A
                    // length of 3 therefore means two add-or-update runs: one for "Lab" and one
                    // for the update to "Office".
                    Assert.True(WaitFor(() => Log(appData).Split(new[] { "Processed flag file XmlConfigPrinterAddOrUpdate.flag" }, StringSplitOptions.None).Length == 3));
                }
                finally
                {
                    // The service does not exit by itself, so it is killed. The assertions below
                    // run on the files it leaves behind.
                    service.Kill();
                    service.WaitForExit();
                }

                string log = Log(appData);
                Assert.Contains("Processed flag file XmlConfigServiceStart.flag for 1 printer(s)", log);
                Assert.Contains("Processed flag file XmlConfigPrinterAddOrUpdate.flag for 1 printer(s)", log);
                // Each trigger flag file is deleted once it has been processed, so the folder ends
                // up empty.
                Assert.Empty(Directory.GetFiles(appData.File("LocalState", "ObrefenPrintDriverConfiguration", "XmlConfigTriggers")));
                Assert.Single(StatusRecords(appData), r => r.Contains("Lab_"));
                // A status record starts with the persistent hash of the configuration file's
                // content, followed by a newline.
                Assert.StartsWith(BrabeVik.PrintHelper.PersistentHash.ComputePersistentHashStringForString("<QueueConfiguration/>") + "\n", File.ReadAllText(StatusRecords(appData)[0]));
            }
        }

        [Fact]
        public void ASecondServiceReturnsWhileTheFirstRunsAndShutdownStopsTheFirst()
        {
            using (var appData = new AppDataFolder())
            {
                var first = new XmlConfigService();
                var firstThread = new Thread(first.StartXmlConfigServiceIfNotAlreadyRunning);
                firstThread.Start();
                string log = appData.File("LocalState", "ObrefenPrintDriverConfiguration", "ObrefenPrintDriverConfiguration.log");
                // The second service starts only after the first has logged its start flag, so the
                // first one is known to be running.
                Assert.True(WaitFor(() => File.Exists(log) && File.ReadAllText(log).Contains("Processed flag file XmlConfigServiceStart.flag")));

                var second = new Thread(new XmlConfigService().StartXmlConfigServiceIfNotAlreadyRunning);
                second.Start();
                // The second call must return within 10 seconds instead of running a second
                // service. It logs that a service is already running.
                bool secondReturned = second.Join(10000);
                // Shutdown must end the first service's thread, which the Join below waits for.
                first.ShutdownXmlConfigService();

                Assert.True(secondReturned);
                Assert.True(firstThread.Join(10000));
                Assert.Contains("XML Config Service is already running", File.ReadAllText(log));
            }
        }

        [Fact]
        public void ShowParseErrorsDecidesWhetherAMalformedConfigurationIsDisplayed()
        {
            using (var appData = new AppDataFolder())
            using (var showParseErrors = new SavedRegistryValue(Registry.LocalMachine, @"SOFTWARE\Obrefen\PrinterDriver\V5.0\Configuration", "ShowParseErrors"))
            {
                File.WriteAllText(appData.File("CommonConfiguration.xml"), "<Configuration><Feature");
                // The value is deleted without failing if it is absent, so the first check sees no
                // ShowParseErrors value.
                showParseErrors.Key.DeleteValue("ShowParseErrors", false);
                bool absent = (bool)Jobs.Run("IsShowParseErrorsForXmlConfig").GetReturnVariableValueByName("Result");
                showParseErrors.Key.SetValue("ShowParseErrors", 1, RegistryValueKind.DWord);

                Assert.False(absent);
                Assert.Equal(true, Jobs.Run("IsShowParseErrorsForXmlConfig").GetReturnVariableValueByName("Result"));
                // With ShowParseErrors set to 1, the malformed file is reported with
                // DisplayXmlConfigParsingError set to "yes".
                Assert.Equal("yes", Jobs.Run("ReadXMLConfigurationProperties", ("FilePath", appData.File("CommonConfiguration.xml"))).GetReturnVariableValueByName("DisplayXmlConfigParsingError"));
            }
        }
    }
}
