// Stand-in for the Windows Runtime's PnP device enumeration and IPP printers: a printer is a print
// queue of the stand-in spooler, a folder PRINTHELPER_APPDATA/Spooler/<queue name>/; a job lands in
// its Jobs/ folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Windows.Foundation;
using Windows.Storage;
using Windows.Storage.Streams;

namespace Windows.Devices.Enumeration
{
    public enum DeviceInformationKind { DeviceInterface = 1 }
    public enum DeviceWatcherStatus { Created = 0, Started = 1, EnumerationCompleted = 2 }

    public sealed class DeviceInformation
    {
        private const string PrinterInterfaceClass = "{0ecef634-6ef0-472a-8085-5ad023ecbccd}";

        internal DeviceInformation(string queueName)
        {
            Name = queueName;
            Id = $@"\\?\SWD#PRINTENUM#{queueName}#{PrinterInterfaceClass}";
        }

        public string Id { get; }
        public string Name { get; }

        internal static bool IsPrinterSelector(string aqsFilter) => aqsFilter.Contains(PrinterInterfaceClass);

        internal static string SpoolerFolder => StandIn.Folder("Spooler");

        /// <summary>
        /// A selector without the printer interface class yields no devices here, whereas Windows
        /// enumerates whatever the AQS filter matches.
        /// </summary>
        internal static List<string> QueueNames(string aqsFilter) =>
            IsPrinterSelector(aqsFilter) ? Directory.GetDirectories(SpoolerFolder).Select(Path.GetFileName).OrderBy(n => n).ToList() : new List<string>();

        public static IAsyncOperation<IReadOnlyList<DeviceInformation>> FindAllAsync(string aqsFilter) =>
            AsyncOperation.Run<IReadOnlyList<DeviceInformation>>(() => QueueNames(aqsFilter).Select(n => new DeviceInformation(n)).ToList());

        public static IAsyncOperation<DeviceInformation> CreateFromIdAsync(string deviceId) => AsyncOperation.Run(() =>
        {
            string queueName = QueueNames(PrinterInterfaceClass).FirstOrDefault(n => new DeviceInformation(n).Id == deviceId);
            return queueName != null ? new DeviceInformation(queueName) : throw new ArgumentException("Element not found.", nameof(deviceId));
        });

        /// <summary>
        /// The additional properties and the kind are ignored, so a device carries only Id and Name
        /// and none of the requested properties.
        /// </summary>
        public static DeviceWatcher CreateWatcher(string aqsFilter, IEnumerable<string> additionalProperties, DeviceInformationKind kind) => new DeviceWatcher(aqsFilter);
    }

    public sealed class DeviceInformationUpdate
    {
        internal DeviceInformationUpdate(string id) { Id = id; }
        public string Id { get; }
    }

    /// <summary>
    /// Reports the queues that exist, then EnumerationCompleted, then Added/Removed as queue folders come and go,
    /// and Updated when a queue's device properties change (its Port.txt is written).
    /// </summary>
    public sealed class DeviceWatcher
    {
        private readonly string _aqsFilter;

        internal DeviceWatcher(string aqsFilter) { _aqsFilter = aqsFilter; }

        public DeviceWatcherStatus Status { get; private set; } = DeviceWatcherStatus.Created;

        public event TypedEventHandler<DeviceWatcher, DeviceInformation> Added;
        public event TypedEventHandler<DeviceWatcher, DeviceInformationUpdate> Removed;
        public event TypedEventHandler<DeviceWatcher, DeviceInformationUpdate> Updated;
        public event TypedEventHandler<DeviceWatcher, object> EnumerationCompleted;

        public void Start()
        {
            Status = DeviceWatcherStatus.Started;
            new Thread(Watch) { IsBackground = true }.Start();
        }

        /// <summary>
        /// This polls every 250 ms on a thread that never ends, because this watcher has no Stop
        /// method, no Stopped event and no Stopping or Stopped status.
        /// </summary>
        private void Watch()
        {
            var known = new Dictionary<string, DateTime>();
            while (true)
            {
                Dictionary<string, DateTime> now = DeviceInformation.QueueNames(_aqsFilter)
                    .ToDictionary(name => name, name => File.GetLastWriteTimeUtc(Path.Combine(DeviceInformation.SpoolerFolder, name, "Port.txt")));
                foreach (string name in now.Keys.Except(known.Keys))
                {
                    Added?.Invoke(this, new DeviceInformation(name));
                }
                foreach (string name in known.Keys.Except(now.Keys))
                {
                    Removed?.Invoke(this, new DeviceInformationUpdate(new DeviceInformation(name).Id));
                }
                foreach (string name in now.Keys.Where(name => known.TryGetValue(name, out DateTime portWritten) && portWritten != now[name]))
                {
                    Updated?.Invoke(this, new DeviceInformationUpdate(new DeviceInformation(name).Id));
                }
                known = now;
                if (Status == DeviceWatcherStatus.Started)
                {
                    Status = DeviceWatcherStatus.EnumerationCompleted;
                    EnumerationCompleted?.Invoke(this, null);
                }
                Thread.Sleep(250);
            }
        }
    }
}

namespace Windows.Devices.Printers
{
    public enum PageConfigurationSource { Driver = 1 }

    public sealed class PageConfigurationSettings
    {
        public PageConfigurationSource OrientationSource { get; set; }
        public PageConfigurationSource SizeSource { get; set; }
    }

    public sealed class IppPrintDevice
    {
        private readonly string _queueFolder;

        private IppPrintDevice(string queueFolder) { _queueFolder = queueFolder; }

        /// <summary>The device of a stand-in spooler queue, or null when there is no such queue.</summary>
        public static IppPrintDevice FromPrinterName(string printerName)
        {
            string folder = Path.Combine(Windows.Devices.Enumeration.DeviceInformation.SpoolerFolder, printerName);
            return printerName.IndexOfAny(Path.GetInvalidFileNameChars()) < 0 && Directory.Exists(folder) ? new IppPrintDevice(folder) : null;
        }

        public PdlPassthroughProvider GetPdlPassthroughProvider() => new PdlPassthroughProvider(_queueFolder);
    }

    public sealed class PdlPassthroughProvider
    {
        private readonly string _queueFolder;

        internal PdlPassthroughProvider(string queueFolder) { _queueFolder = queueFolder; }

        /// <summary>
        /// The content type and the page configuration settings are ignored, so any content type is
        /// accepted and only the print ticket is stored with the job.
        /// </summary>
        public PdlPassthroughTarget StartPrintJobWithPrintTicket(string jobName, string pdlContentType, IInputStream printTicket, PageConfigurationSettings pageConfigurationSettings)
        {
            string jobs = Directory.CreateDirectory(Path.Combine(_queueFolder, "Jobs")).FullName;
            string basePath = Path.Combine(jobs, $"{DateTime.UtcNow:yyyyMMddHHmmssfff}-{Guid.NewGuid():N}-{Path.GetFileName(jobName)}");
            using (var ticket = File.Create(basePath + ".PrintTicket.xml"))
            {
                ((IStreamBacked)printTicket).Stream.CopyTo(ticket);
            }
            return new PdlPassthroughTarget(basePath);
        }
    }

    /// <summary>The document is written to &lt;job&gt;.spooling; Submit makes it the complete &lt;job&gt;.</summary>
    public sealed class PdlPassthroughTarget
    {
        private readonly string _documentPath;
        private readonly FileStream _stream;

        internal PdlPassthroughTarget(string documentPath)
        {
            _documentPath = documentPath;
            _stream = File.Create(documentPath + ".spooling");
        }

        public IOutputStream GetOutputStream() => new StreamWrapper(_stream);

        public void Submit()
        {
            _stream.Dispose();
            File.Move(_documentPath + ".spooling", _documentPath);
        }
    }
}
