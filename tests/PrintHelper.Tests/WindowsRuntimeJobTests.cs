/*
 * Tests the jobs and helpers that use the Windows Runtime storage layer. These cover submitting a
 * print job into a spooler folder tree inside AppDataFolder and reading device IDs from a trigger
 * flag file. A printer counts as known when a folder with its name exists under "Spooler".
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using BrabeVik.PrintHelper;
using Windows.Storage;
using Xunit;

namespace PrintHelper.Tests
{
    public class WindowsRuntimeJobTests
    {
        /// <summary>
        /// The smallest print ticket document, with a version and no content. The test checks that
        /// it is written out byte for byte.
        /// </summary>
        private const string Ticket = "<psf:PrintTicket xmlns:psf=\"http://schemas.microsoft.com/windows/2003/08/printing/printschemaframework\" version=\"1\"/>";

        [Fact]
        public void SubmitDirectPrintJobPutsTheDocumentAndItsTicketInTheQueue()
        {
            using (var appData = new AppDataFolder())
            {
                // The job folder is not created here, so the job has to create "Jobs" under the
                // printer's folder.
                string jobs = appData.File("Spooler", "Office", "Jobs");
                Directory.CreateDirectory(appData.File("Spooler", "Office"));
                File.WriteAllText(appData.File("report.pdf"), "%PDF-1.4\n%%EOF\n");

                var reply = Jobs.Run("SubmitDirectPrintJob", ("PrinterName", "Office"), ("PrintTicketXml", Ticket), ("PrintJobFilePath", appData.File("report.pdf")));

                Assert.Equal(true, reply.GetReturnVariableValueByName("Success"));
                // The stored file names have a prefix before "report.pdf", hence the wildcard.
                // Exactly one document and one ".PrintTicket.xml" file must be present.
                Assert.Equal("%PDF-1.4\n%%EOF\n", File.ReadAllText(Directory.GetFiles(jobs, "*report.pdf").Single()));
                Assert.Equal(Ticket, File.ReadAllText(Directory.GetFiles(jobs, "*report.pdf.PrintTicket.xml").Single()));
            }
        }

        [Fact]
        public void SubmitDirectPrintJobFailsForAnUnknownPrinter()
        {
            using (var appData = new AppDataFolder())
            {
                Directory.CreateDirectory(appData.File("Spooler", "Office"));
                File.WriteAllText(appData.File("report.pdf"), "%PDF-1.4\n%%EOF\n");

                var unknownPrinter = Jobs.Run("SubmitDirectPrintJob", ("PrinterName", "NoSuchPrinter"), ("PrintTicketXml", Ticket), ("PrintJobFilePath", appData.File("report.pdf")));

                Assert.Equal(false, unknownPrinter.GetReturnVariableValueByName("Success"));
                // A failed submit must not create the job folder under the printer that does
                // exist.
                Assert.False(Directory.Exists(appData.File("Spooler", "Office", "Jobs")));
            }
        }

        [Fact]
        public async Task EachIdOfAFlagFileIsReadBackOnce()
        {
            using (new AppDataFolder())
            {
                // A logger instance is set up before the file is read, because the read takes it
                // as an argument.
                var logger = XmlConfigLogger.CreateInstanceAndEnsureSingletonIsEstablished("Tests");
                StorageFolder triggers = await XmlConfigCommonUtilities.OpenOrCreateXmlConfigTriggersFolderAsync();
                File.WriteAllText(Path.Combine(triggers.Path, "ids.flag"), "id-a\n\nid-b\nid-a\n");

                StorageFile flag = await triggers.GetFileAsync("ids.flag");
                // The file holds "id-a", a blank line, "id-b" and "id-a" again. The result keeps
                // the first occurrence of each ID in file order and drops blank lines, giving
                // ["id-a", "id-b"].
                string[] ids = await XmlConfigCommonUtilities.ReadDeviceInformationIdsFromFile(flag, logger);

                Assert.Equal(new[] { "id-a", "id-b" }, ids);
            }
        }
    }
}
