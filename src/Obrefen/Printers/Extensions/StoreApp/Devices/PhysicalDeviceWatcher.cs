/*
 * Watches three sets of device interfaces through Windows.Devices.Enumeration and relays their
 * notifications to subscribers as awaitable events. The constructor builds one DeviceWatcher per
 * selector (printer interface class, USB print class filtered by instance id, and WIA imaging
 * devices) but starts none of them; Start or the three StartWatch methods attach the private
 * handlers and start each watcher. Each handler checks whether its public event has subscribers
 * and awaits it with the watcher's payload. The completion flag for each watcher is cleared when
 * it starts and is set from the watcher's status when its initial enumeration finishes; only the
 * printer watcher uses its flag to hold back Added notifications.
 */
using System;
using System.Threading.Tasks;
using Windows.Devices.Enumeration;
using Windows.Foundation.Metadata;
using System.Runtime.InteropServices.WindowsRuntime;
using BrabeVik.PrintHelper;

namespace Obrefen.Printers.Extensions.StoreApp.Devices
{
    public class PhysicalDeviceWatcher
    {
        private static readonly string containerIdField = "System.Devices.ContainerId";
        private static readonly string deviceInstanceIdField = "System.Devices.DeviceInstanceId";

        private readonly DeviceWatcher _devicewatcher;
        private readonly DeviceWatcher _imageWatcher;
        private readonly DeviceWatcher _usbPrinterWatcher;
        /// <summary>
        /// Every watcher requests both property keys, so each DeviceInformation it delivers carries
        /// the container id and device instance id in its Properties.
        /// </summary>
        private static readonly string[] propertiesToRetrieve = new string[] { containerIdField, deviceInstanceIdField };
        /// <summary>
        /// All three conditions must hold: the interface class matches, the interface is enabled,
        /// and the WIA device type equals the value written here.
        /// </summary>
        public static readonly string wiaSelector = "System.Devices.InterfaceClassGuid:=\"{6bdd1fc6-810f-11d0-bec7-08002be2092f}\" AND " +
                                                    "System.Devices.InterfaceEnabled:=System.StructuredQueryType.Boolean#True AND " +
                                                    "System.Devices.WiaDeviceType:=1";  // Imaging devices

        public static readonly string usbSelectorWithoutQuotes = "{28D78FAD-5A12-11d1-AE5B-0000F803A8C2}";  // Usb Print Class
        /// <summary>
        /// The ~~ operator is the AQS contains match, so only enabled USB print-class interfaces
        /// whose instance id contains the quoted text pass this filter.
        /// </summary>
        public static readonly string usbprintselector = "System.Devices.InterfaceClassGuid:=\"" + usbSelectorWithoutQuotes + "\" AND " +
                                                    "System.Devices.InterfaceEnabled:=System.StructuredQueryType.Boolean#True AND " +
                                                    "System.Devices.DeviceInstanceId:~~\"" + "\\VID_0924\"";

        public static readonly string printerSelectorWithoutQuotes = "{0ecef634-6ef0-472a-8085-5ad023ecbccd}";
        /// <summary>
        /// Unlike the other two selectors, this one has no InterfaceEnabled condition, so it does
        /// not filter on whether the interface is enabled.
        /// </summary>
        public static readonly string printerSelector = "System.Devices.InterfaceClassGuid:=\"" + printerSelectorWithoutQuotes + "\"";


        /// <summary>
        /// Handlers return Task so that the relaying methods can await them; when an event has
        /// several subscribers, a multicast invoke awaits only the Task returned by the last
        /// handler.
        /// </summary>
        public delegate Task PhysicalDeviceTypedEventHandler<TResult>(TResult args);

        /// <summary>
        /// Printer-interface watcher events; DeviceAdded is raised only after that watcher's
        /// initial enumeration has finished.
        /// </summary>
        public event PhysicalDeviceTypedEventHandler<Object> DeviceEnumerationCompleted;
        public event PhysicalDeviceTypedEventHandler<DeviceInformation> DeviceAdded;
        public event PhysicalDeviceTypedEventHandler<DeviceInformationUpdate> DeviceRemoved;
        public event PhysicalDeviceTypedEventHandler<DeviceInformationUpdate> DeviceUpdated;

        /// <summary>
        /// USB print-class watcher events; UsbPrinterAdded is raised for devices found during the
        /// initial enumeration as well as for later arrivals.
        /// </summary>
        public event PhysicalDeviceTypedEventHandler<Object> UsbPrinterEnumerationCompleted;
        public event PhysicalDeviceTypedEventHandler<DeviceInformation> UsbPrinterAdded;
        public event PhysicalDeviceTypedEventHandler<DeviceInformationUpdate> UsbPrinterRemoved;
        public event PhysicalDeviceTypedEventHandler<DeviceInformationUpdate> UsbPrinterUpdated;

        /// <summary>
        /// Imaging watcher events; these fire only if the scanner API contract was present when
        /// StartWatchImagingDevices ran.
        /// </summary>
        public event PhysicalDeviceTypedEventHandler<Object> ImagingEnumerationCompleted;
        public event PhysicalDeviceTypedEventHandler<DeviceInformation> ImagingAdded;
        public event PhysicalDeviceTypedEventHandler<DeviceInformationUpdate> ImagingRemoved;
        public event PhysicalDeviceTypedEventHandler<DeviceInformationUpdate> ImagingUpdated;

        /// <summary>
        /// Each flag is reset to false when its watcher is started and becomes true only if the
        /// watcher still reports EnumerationCompleted when its completion handler runs.
        /// </summary>
        public bool IsDeviceWatcherEnumerationCompleted { get; set; }
        public bool IsUsbPrinterWatcherEnumerationCompleted { get; set; }

        public bool IsImagingWatcherEnumerationCompleted { get; set; }

        /// <summary>
        /// Creating the watchers neither starts them nor attaches handlers, so nothing is reported
        /// until Start or a StartWatch method runs.
        /// </summary>
        public PhysicalDeviceWatcher()
        {
            this._devicewatcher =
                DeviceInformation.CreateWatcher(
                    printerSelector,
                    propertiesToRetrieve,
                    DeviceInformationKind.DeviceInterface);

            this._imageWatcher =
                DeviceInformation.CreateWatcher(
                    wiaSelector,
                    propertiesToRetrieve,
                    DeviceInformationKind.DeviceInterface);

            this._usbPrinterWatcher =
                DeviceInformation.CreateWatcher(
                    usbprintselector,
                    propertiesToRetrieve,
                    DeviceInformationKind.DeviceInterface);

        }

        /// <summary>
        /// Start sets this after its three start calls return, even if one of them failed, because
        /// those failures are caught and logged inside each call.
        /// </summary>
        public bool Watching { get; protected set; }

        /// <summary>
        /// Starts the printer, USB printer and imaging watchers in that order; a watcher that is
        /// already running is skipped, so calling Start again does not restart anything.
        /// </summary>
        public void Start()
        {
            StartWatchPrinters();
            StartWatchUsbPrinters();
            StartWatchImagingDevices();
            Watching = true;
        }

        public void StartWatchPrinters()
        {

            try
            {
                // A watcher already Started or EnumerationCompleted is left alone so it is not
                // restarted. Any other status attaches the handlers, once even when a stopped
                // watcher is started again, and starts it.
                if (_devicewatcher.Status != DeviceWatcherStatus.Started
                    && _devicewatcher.Status != DeviceWatcherStatus.EnumerationCompleted)
                {
                    // Cleared before Start so that DeviceWatcherAdded drops the devices found
                    // during the initial enumeration pass.
                    IsDeviceWatcherEnumerationCompleted = false;
                    _devicewatcher.EnumerationCompleted -= DeviceWatcherEnumerationCompleted;
                    _devicewatcher.EnumerationCompleted += DeviceWatcherEnumerationCompleted;
                    _devicewatcher.Added -= DeviceWatcherAdded;
                    _devicewatcher.Added += DeviceWatcherAdded;
                    _devicewatcher.Removed -= DeviceWatcherRemoved;
                    _devicewatcher.Removed += DeviceWatcherRemoved;
                    _devicewatcher.Updated -= DeviceWatcherUpdated;
                    _devicewatcher.Updated += DeviceWatcherUpdated;
                    _devicewatcher.Start();
                }
            }
            catch (Exception e)
            {
                // Any exception from attaching handlers or starting is logged with its message and
                // swallowed, so the caller sees no failure.
                Logging.LogErr("Unable to create DeviceWatcher. Message: " + e.Message);
            }
        }

        public void StartWatchImagingDevices()
        {
            try
            {
                // If scanner contract 1.0 is absent, the inner check is skipped and the imaging
                // watcher is never started, so its flag keeps its last value.
                if (ApiInformation.IsApiContractPresent("Windows.Devices.Scanners.ScannerDeviceContract", 1, 0))
                if (_imageWatcher.Status != DeviceWatcherStatus.Started
                && _imageWatcher.Status != DeviceWatcherStatus.EnumerationCompleted)
                {
                    // Uses the same reset-and-reattach order as the printer watcher, so a restart
                    // after a stop still leaves one subscription per handler.
                    IsImagingWatcherEnumerationCompleted = false;
                    _imageWatcher.EnumerationCompleted -= ImagingWatcherEnumerationCompleted;
                    _imageWatcher.EnumerationCompleted += ImagingWatcherEnumerationCompleted;
                    _imageWatcher.Added -= ImagingWatcherAdded;
                    _imageWatcher.Added += ImagingWatcherAdded;
                    _imageWatcher.Removed -= ImagingWatcherRemoved;
                    _imageWatcher.Removed += ImagingWatcherRemoved;
                    _imageWatcher.Updated -= ImagingWatcherUpdated;
                    _imageWatcher.Updated += ImagingWatcherUpdated;
                    _imageWatcher.Start();
                }
            }
            catch (Exception e)
            {
                Logging.LogErr("Unable to create ImageWatcher. Message: " + e.Message);
            }
        }

        public void StartWatchUsbPrinters()
        {
            try
            {
                if (_usbPrinterWatcher.Status != DeviceWatcherStatus.Started
                    && _usbPrinterWatcher.Status != DeviceWatcherStatus.EnumerationCompleted)
                {
                    // The flag is reset here, but UsbPrinterWatcherAdded does not consult it.
                    IsUsbPrinterWatcherEnumerationCompleted = false;
                    _usbPrinterWatcher.EnumerationCompleted -= UsbPrinterWatcherEnumerationCompleted;
                    _usbPrinterWatcher.EnumerationCompleted += UsbPrinterWatcherEnumerationCompleted;
                    _usbPrinterWatcher.Added -= UsbPrinterWatcherAdded;
                    _usbPrinterWatcher.Added += UsbPrinterWatcherAdded;
                    _usbPrinterWatcher.Removed -= UsbPrinterWatcherRemoved;
                    _usbPrinterWatcher.Removed += UsbPrinterWatcherRemoved;
                    _usbPrinterWatcher.Updated -= UsbPrinterWatcherUpdated;
                    _usbPrinterWatcher.Updated += UsbPrinterWatcherUpdated;
                    _usbPrinterWatcher.Start();
                }
            }
            catch (Exception e)
            {
                // Failures are logged and swallowed, as in the other start methods.
                Logging.LogErr("Unable to create ImageWatcher. Message: " + e.Message);
            }
        }

        /// <summary>
        /// Runs on the watcher's callback when the initial pass finishes. The flag is set before
        /// subscribers are awaited, so Added notifications that arrive while
        /// DeviceEnumerationCompleted handlers are still running are already forwarded. Because the
        /// method is async void, the watcher does not wait for the awaited handlers.
        /// </summary>
        private async void DeviceWatcherEnumerationCompleted(DeviceWatcher sender, object args)
        {
            // The flag is read from the live status instead of assuming completion, so if the
            // watcher was stopped before this handler ran, the flag stays false.
            this.IsDeviceWatcherEnumerationCompleted = (sender.Status == DeviceWatcherStatus.EnumerationCompleted);
            if (DeviceEnumerationCompleted != null)
            {
                await DeviceEnumerationCompleted(args);
            }
        }

        /// <summary>
        /// Drops every device reported before the completion flag is set, so DeviceAdded sees only
        /// later arrivals, and devices present at start-up never reach it through this path.
        /// </summary>
        private async void DeviceWatcherAdded(DeviceWatcher sender, DeviceInformation args)
        {
            if (IsDeviceWatcherEnumerationCompleted && DeviceAdded != null)
            {
                await DeviceAdded(args);
            }
        }

        /// <summary>
        /// Removed notifications are forwarded whatever the enumeration state; sender is not used.
        /// </summary>
        public async void DeviceWatcherRemoved(DeviceWatcher sender, DeviceInformationUpdate args)
        {
            if (DeviceRemoved != null)
            {
                await DeviceRemoved(args);
            }
        }

        /// <summary>
        /// Updated notifications are forwarded whatever the enumeration state.
        /// </summary>
        public async void DeviceWatcherUpdated(DeviceWatcher sender, DeviceInformationUpdate args)
        {
            if (DeviceUpdated != null)
            {
                await DeviceUpdated(args);
            }
        }
        /// <summary>
        /// Unlike the printer watcher, the imaging flag is set only after
        /// ImagingEnumerationCompleted subscribers have been awaited, so those handlers still read
        /// IsImagingWatcherEnumerationCompleted as false.
        /// </summary>
        private async void ImagingWatcherEnumerationCompleted(DeviceWatcher sender, object args)
        {
            if (ImagingEnumerationCompleted != null)
            {
                await ImagingEnumerationCompleted(args);
            }
            this.IsImagingWatcherEnumerationCompleted = (sender.Status == DeviceWatcherStatus.EnumerationCompleted);
        }

        /// <summary>
        /// Forwards every addition, including devices found during the initial enumeration, without
        /// consulting the completion flag.
        /// </summary>
        private async void ImagingWatcherAdded(DeviceWatcher sender, DeviceInformation args)
        {
            if (ImagingAdded != null)
            {
                await ImagingAdded(args);
            }
        }

        /// <summary>
        /// Forwarded at any time, like the printer watcher's removals.
        /// </summary>
        public async void ImagingWatcherRemoved(DeviceWatcher sender, DeviceInformationUpdate args)
        {
            if (ImagingRemoved != null)
            {   
                await ImagingRemoved(args);
            }
        }

        public async void ImagingWatcherUpdated(DeviceWatcher sender, DeviceInformationUpdate args)
        {
            if (ImagingUpdated != null)
            {
                await ImagingUpdated(args);
            } 
        }

        /// <summary>
        /// As with imaging, the flag is set only after UsbPrinterEnumerationCompleted subscribers
        /// have been awaited.
        /// </summary>
        private async void UsbPrinterWatcherEnumerationCompleted(DeviceWatcher sender, object args)
        {
            if (UsbPrinterEnumerationCompleted != null)
            {
                await UsbPrinterEnumerationCompleted(args);
            }
            this.IsUsbPrinterWatcherEnumerationCompleted = (sender.Status == DeviceWatcherStatus.EnumerationCompleted);
        }

        /// <summary>
        /// Forwards every addition, including devices found during the initial enumeration.
        /// </summary>
        private async void UsbPrinterWatcherAdded(DeviceWatcher sender, DeviceInformation args)
        {
            if (UsbPrinterAdded != null)
            {
                await UsbPrinterAdded(args);
            }
        }

        /// <summary>
        /// Removals and updates are forwarded at any time.
        /// </summary>
        public async void UsbPrinterWatcherRemoved(DeviceWatcher sender, DeviceInformationUpdate args)
        {
            if (UsbPrinterRemoved != null)
            {
                await UsbPrinterRemoved(args);
            }
        }

        public async void UsbPrinterWatcherUpdated(DeviceWatcher sender, DeviceInformationUpdate args)
        {
            if (UsbPrinterUpdated != null)
            {
                await UsbPrinterUpdated(args);
            }
        }
    }
}
