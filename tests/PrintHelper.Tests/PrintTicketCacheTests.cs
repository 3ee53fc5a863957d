/*
 * Checks the print-ticket caches against files in a fresh AppDataFolder:
 * DefaultPrintTicketAndCapabilitiesCache for the default tickets and capabilities,
 * XmlOnlyPrintTicket for reading the PSA's settings from a ticket, and
 * OriginalUserDefaultPrintTicketCache for the user's original default. Each test writes with one
 * cache object and reads with a new one built from the same printer name, so anything that passes
 * must have gone through the file under LocalCache. The constants are minimal Print Schema
 * documents: two tickets that differ only in orientation, one that carries a private setting, and
 * capabilities offering both orientations.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Obrefen.Printers.Extensions.Common.Utility;
using Obrefen.Printers.Extensions.StoreApp.Utility;
using Xunit;

namespace PrintHelper.Tests
{
    public class PrintTicketCacheTests
    {
        private const string Namespaces = "xmlns:psf=\"http://schemas.microsoft.com/windows/2003/08/printing/printschemaframework\" " +
            "xmlns:psk=\"http://schemas.microsoft.com/windows/2003/08/printing/printschemakeywords\" " +
            "xmlns:ns0000=\"http://xml.namespaces.obrefen.com/enterprise/print/driver/native/printSchemaPrivateKeywords/2006/11\"";
        private const string UserTicket = "<psf:PrintTicket " + Namespaces + " version=\"1\"><psf:Feature name=\"psk:PageOrientation\"><psf:Option name=\"psk:Landscape\"/></psf:Feature></psf:PrintTicket>";
        private const string PrinterTicket = "<psf:PrintTicket " + Namespaces + " version=\"1\"><psf:Feature name=\"psk:PageOrientation\"><psf:Option name=\"psk:Portrait\"/></psf:Feature></psf:PrintTicket>";
        /// <summary>
        /// The private ParameterInit's Value is exactly what
        /// GetCurrentValueBase64EncodedCompleteDocSettings is expected to return for this ticket.
        /// </summary>
        private const string PsaTicket = "<psf:PrintTicket " + Namespaces + " version=\"1\"><psf:ParameterInit name=\"ns0000:JobObrefenCompleteDocSettings\"><psf:Value>QUJD</psf:Value></psf:ParameterInit></psf:PrintTicket>";
        private const string Capabilities = "<psf:PrintCapabilities " + Namespaces + " version=\"1\"><psf:Feature name=\"psk:PageOrientation\"><psf:Option name=\"psk:Portrait\"/><psf:Option name=\"psk:Landscape\"/></psf:Feature></psf:PrintCapabilities>";

        /// <summary>
        /// Two caches built with the same printer name get the same file name, which is what lets a
        /// second instance read what the first wrote.
        /// </summary>
        private static DefaultPrintTicketAndCapabilitiesCache DefaultCache(string printer, DateTime pdcTimestamp) =>
            new DefaultPrintTicketAndCapabilitiesCache(printer, FileUtility.MakeSafeFileNameFromPrinterName(printer), pdcTimestamp);

        [Fact]
        public async Task TheUpdateJobsStepsReplaceADamagedCacheAndCacheTheThreeDocumentsForTheNextReader()
        {
            using (var appData = new AppDataFolder())
            {
                var pdcTimestamp = new DateTime(2026, 12, 1);
                var cache = DefaultCache(@"\\server\Office", pdcTimestamp);
                Directory.CreateDirectory(appData.File("LocalCache"));
                // A truncated XML document under the cache's own file name is the damaged cache
                // that ReadFromDisk must reject with false.
                File.WriteAllText(appData.File("LocalCache", cache.GetCacheFileName()), "<ArrayOfCacheEntry><CacheEntry><Key>");
                Assert.False(cache.ReadFromDisk(true, false));
                cache.PurgeStaleCacheEntries();
                // Purging and then updating after the failed read must still leave a complete file
                // holding all three documents.
                cache.UpdateCacheOnDisk(pdcTimestamp, UserTicket, PrinterTicket, Capabilities);

                var reader = DefaultCache(@"\\server\Office", pdcTimestamp);

                // Item1 is false because the reader was built with the same PDC timestamp that was
                // written.
                Assert.False((await reader.IsCacheDirtyAsync()).Item1);
                Assert.Equal(UserTicket, await reader.GetCachedUserDefaultPrintTicketXmlAsync());
                Assert.Equal(PrinterTicket, await reader.GetCachedPrinterDefaultPrintTicketXmlAsync());
                Assert.Equal(Capabilities, await reader.GetCachedPrintCapabilitiesXmlAsync());
                // A PDC timestamp one day later makes the same file dirty, with the reason in
                // Item2.
                Assert.Equal("PDC Cache Changed", (await DefaultCache(@"\\server\Office", pdcTimestamp.AddDays(1)).IsCacheDirtyAsync()).Item2);
                // The timestamp is sent as text from DateTime.ToString, in the current culture's
                // format.
                Assert.Equal(true, Jobs.Run("UpdateDefaultPrintTicketAndPrintCapabilitiesInBackground", ("QueueName", @"\\server\Office"), ("RealPrinterName", @"\\server\Office"),
                    ("FileNameFromPrinterName", FileUtility.MakeSafeFileNameFromPrinterName(@"\\server\Office")), ("TimestampLastPdcCacheUpdate", pdcTimestamp.ToString())).GetReturnVariableValueByName("Started"));
            }
        }

        [Fact]
        public async Task StaleEntriesArePurgedAndOtherVersionsDropped()
        {
            using (var appData = new AppDataFolder())
            {
                var writer = DefaultCache("Office", DateTime.Now);
                // The Office entry is eight days old and Lab's is current; after the purge only
                // Lab remains, so eight days counts as stale.
                writer.AddOrUpdateEntry("Office", new DefaultPrintTicketAndCapabilitiesCacheInfo { _timestampLastCacheUpdate = DateTime.Now.AddDays(-8), _cachedDefaultPrintTicketXml = UserTicket });
                writer.AddOrUpdateEntry("Lab", new DefaultPrintTicketAndCapabilitiesCacheInfo { _timestampLastCacheUpdate = DateTime.Now, _cachedDefaultPrintTicketXml = UserTicket });
                writer.SaveToDisk();

                var reader = DefaultCache("Office", DateTime.Now);
                Assert.True(reader.ReadFromDisk(true, false));
                reader.PurgeStaleCacheEntries();
                Assert.Equal((false, true), (reader.TryGetValue("Office", out _), reader.TryGetValue("Lab", out _)));

                string cacheFile = appData.File("LocalCache", writer.GetCacheFileName());
                // Rewriting the saved version identifier from 3 to 2 simulates a file from another
                // cache version; if the written version were no longer 3, the Replace would change
                // nothing and the test would fail.
                File.WriteAllText(cacheFile, File.ReadAllText(cacheFile).Replace("<cacheEntryVersionIdentifier>3<", "<cacheEntryVersionIdentifier>2<"));
                var otherVersion = DefaultCache("Office", DateTime.Now);
                // Reading such a file still returns true, but it loads no entry and deletes the
                // file, which IsCacheDirtyAsync then reports as No Cache File.
                Assert.True(otherVersion.ReadFromDisk(true, true));
                Assert.False(otherVersion.TryGetValue("Office", out _));
                Assert.False(File.Exists(cacheFile));
                Assert.Equal("No Cache File", (await otherVersion.IsCacheDirtyAsync()).Item2);
            }
        }

        [Fact]
        public void OnlyATicketThatThePsaNeverWroteIsCachedAsTheOriginalUserDefault()
        {
            using (new AppDataFolder())
            {
                // A ticket without the private setting gives an empty string, not null.
                Assert.Equal("", new XmlOnlyPrintTicket(UserTicket, Capabilities, AbstractPrintTicketForUseWithAppAndDriverType.E_PT_USE_WITH_IPP_OR_UNIVERSAL_PRINT_CLASS_DRIVERS, false, null).GetCurrentValueBase64EncodedCompleteDocSettings());
                Assert.Equal("QUJD", new XmlOnlyPrintTicket(PsaTicket, Capabilities, AbstractPrintTicketForUseWithAppAndDriverType.E_PT_USE_WITH_IPP_OR_UNIVERSAL_PRINT_CLASS_DRIVERS, false, null).GetCurrentValueBase64EncodedCompleteDocSettings());

                // A second instance built from the queue name must read back exactly the XML the
                // first one wrote.
                OriginalUserDefaultPrintTicketCache.ConstructFromQueueName("Office").UpdateCacheOnDisk(UserTicket);
                Assert.Equal(UserTicket, OriginalUserDefaultPrintTicketCache.ConstructFromQueueName("Office").GetCachedOriginalUserDefaultPrintTicketXml());
            }
        }
    }
}
