using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using BrabeVik.PrintHelper;
using Obrefen.Printers.Extensions.StoreApp.Devices;
using Windows.Devices.Enumeration;
using Windows.Storage;
using Xunit;

namespace PrintHelper.Tests
{
    public class WindowsRuntimeJobTests
    {
        private const string Ticket = "<psf:PrintTicket xmlns:psf=\"http://schemas.microsoft.com/windows/2003/08/printing/printschemaframework\" version=\"1\"/>";

        [Fact]
        public void SubmitDirectPrintJobPutsTheDocumentAndItsTicketInTheQueue()
        {
            using (var appData = new AppDataFolder())
            {
                string jobs = appData.File("Spooler", "Office", "Jobs");
                Directory.CreateDirectory(appData.File("Spooler", "Office"));
                File.WriteAllText(appData.File("report.pdf"), "%PDF-1.4\n%%EOF\n");

                var reply = Jobs.Run("SubmitDirectPrintJob", ("PrinterName", "Office"), ("PrintTicketXml", Ticket), ("PrintJobFilePath", appData.File("report.pdf")));

                Assert.Equal(true, reply.GetReturnVariableValueByName("Success"));
                Assert.Equal("%PDF-1.4\n%%EOF\n", File.ReadAllText(Directory.GetFiles(jobs, "*report.pdf").Single()));
                Assert.Equal(Ticket, File.ReadAllText(Directory.GetFiles(jobs, "*report.pdf.PrintTicket.xml").Single()));
            }
        }

        [Fact]
        public void SubmitDirectPrintJobFailsForAnUnknownPrinterOrAMissingFile()
        {
            using (var appData = new AppDataFolder())
            {
                Directory.CreateDirectory(appData.File("Spooler", "Office"));
                File.WriteAllText(appData.File("report.pdf"), "%PDF-1.4\n%%EOF\n");

                var unknownPrinter = Jobs.Run("SubmitDirectPrintJob", ("PrinterName", "NoSuchPrinter"), ("PrintTicketXml", Ticket), ("PrintJobFilePath", appData.File("report.pdf")));
                var missingFile = Jobs.Run("SubmitDirectPrintJob", ("PrinterName", "Office"), ("PrintTicketXml", Ticket), ("PrintJobFilePath", appData.File("missing.pdf")));

                Assert.Equal(false, unknownPrinter.GetReturnVariableValueByName("Success"));
                Assert.Equal(false, missingFile.GetReturnVariableValueByName("Success"));
                Assert.False(Directory.Exists(appData.File("Spooler", "Office", "Jobs")));
            }
        }

        [Fact]
        public async Task PhysicalDeviceWatcherReportsQueuesAddedAndRemovedAfterTheEnumeration()
        {
            using (var appData = new AppDataFolder())
            {
                Directory.CreateDirectory(appData.File("Spooler", "Existing"));
                var completed = new TaskCompletionSource<bool>();
                var added = new TaskCompletionSource<DeviceInformation>();
                var removed = new TaskCompletionSource<DeviceInformationUpdate>();
                var watcher = new PhysicalDeviceWatcher();
                watcher.DeviceEnumerationCompleted += args => { completed.TrySetResult(true); return Task.CompletedTask; };
                watcher.DeviceAdded += info => { added.TrySetResult(info); return Task.CompletedTask; };
                watcher.DeviceRemoved += update => { removed.TrySetResult(update); return Task.CompletedTask; };

                watcher.Start();
                await completed.Task;
                Directory.CreateDirectory(appData.File("Spooler", "New"));
                DeviceInformation newPrinter = await added.Task;
                Directory.Delete(appData.File("Spooler", "New"));

                Assert.Equal("New", newPrinter.Name);
                Assert.Equal(newPrinter.Id, (await removed.Task).Id);
                Assert.True(watcher.IsDeviceWatcherEnumerationCompleted);
            }
        }

        [Fact]
        public async Task XmlConfigFoldersLiveUnderTheLocalFolderAndIdsReadBackFromAFlagFile()
        {
            using (var appData = new AppDataFolder())
            {
                var logger = XmlConfigLogger.CreateInstanceAndEnsureSingletonIsEstablished("Tests");
                StorageFolder triggers = await XmlConfigCommonUtilities.OpenOrCreateXmlConfigTriggersFolderAsync();
                StorageFolder processing = await XmlConfigCommonUtilities.OpenOrCreateXmlConfigProcessingFolderAsync();
                File.WriteAllText(Path.Combine(triggers.Path, "ids.flag"), "id-a\n\nid-b\nid-a\n");

                StorageFile flag = await triggers.GetFileAsync("ids.flag");
                string[] ids = await XmlConfigCommonUtilities.ReadDeviceInformationIdsFromFile(flag, logger);

                Assert.Equal(appData.File("LocalState", "ObrefenPrintDriverConfiguration", "XmlConfigTriggers"), triggers.Path);
                Assert.Equal(appData.File("LocalState", "ObrefenPrintDriverConfiguration", "XmlConfigProcessing"), processing.Path);
                Assert.Equal(new[] { "id-a", "id-b" }, ids);
            }
        }
    }
}
