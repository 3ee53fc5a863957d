using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Printing;
using System.Printing.Interop;
using System.Text;
using System.Windows;
using System.Xml;
using System.Xml.Linq;
using Obrefen.Printers.Extensions.Common.Utility;
using BrabeVik.PrintHelper;

namespace VoyagerDesktopUtilities.PrintTicketUtilities
{
    // System.Printing.PrintTicket based classes encapsulates interaction with 
    // PrintTicket and PrintCapabilities XML to provide similar APIs to those
    // provided by the PrintTicket/PrintCapabilities based APIs used to access
    // IPPPrintTicket capabilities on Windows 7 (the APIs shown in
    // %ProgramFiles%\Microsoft SDKs\Windows\v7.1\Include\PrintTicket.h
    //
    // The System.Printing based implementation targets Windows 8/Server 2012
    // (NT 6.2).  It can be used on downlevel platforms, but that has not
    // been extensively tested.
    public class SystemPrintingPrintTicket : IAbstractPrintTicket, IDisposable
    {
        enum TypeOfPrintTicket
        {
            Incoming = 0,        // PrintTicket passed in
            UserDefault = 1,     // PrintQueue.UserPrintTicket (if available)
            PrinterDefault = 2,  // PrintQueue.DefaultPrintTicket
        };

        // 'sPrintQueueName' should be in a format similar to:
        //     \\Server\PrintQueueNameYouWantToPrintTo
        // where it is assumed that the user has been mapped to that network
        // queue.  Alternatively it should be the local name for a hot-swappable
        // printer that off the system.
        static public SystemPrintingPrintTicket GetUserDefaultSystemPrintingPrintTicketForQueueAsAdmin(
            string sPrintQueueName, 
            bool notifyUserOnFailure)
        {
            bool fQueueChangesAllowed = true;
            PrintQueue printQueue = null;

            // fQueueChangesAllowed is set by GetPrintQueue; its initial value here is always
            // overwritten.
            printQueue = GetPrintQueue(
                sPrintQueueName,
                PrintSystemDesiredAccess.AdministratePrinter,
                out fQueueChangesAllowed,
               notifyUserOnFailure);

            // Every factory returns null when no queue could be opened, so callers must check the
            // result before use.
            return ((null != printQueue)
                ? new SystemPrintingPrintTicket(
                    printQueue, 
                    null, 
                    TypeOfPrintTicket.UserDefault, 
                    fQueueChangesAllowed) 
                    : null);
        }

        // Also see: GetUserDefaultSystemPrintingPrintTicketForQueueAsAdmin
        static public SystemPrintingPrintTicket GetUserDefaultSystemPrintingPrintTicketForQueueAsUser(
            string sPrintQueueName,
            bool notifyUserOnFailure)
        {
            bool fQueueChangesAllowed = false;
            PrintQueue printQueue = null;

            printQueue = GetPrintQueue(
                sPrintQueueName, 
                PrintSystemDesiredAccess.UsePrinter, 
                out fQueueChangesAllowed,
               notifyUserOnFailure);

            return ((null != printQueue)
                ? new SystemPrintingPrintTicket(
                    printQueue, 
                    null, 
                    TypeOfPrintTicket.UserDefault, 
                    fQueueChangesAllowed) 
                    : null);
        }

        // Also see: GetUserDefaultSystemPrintingPrintTicketForQueueAsAdmin
        static public SystemPrintingPrintTicket GetPrinterDefaultSystemPrintingPrintTicketForQueueAsUser(
            string sPrintQueueName,
            bool notifyUserOnFailure)
        {
            bool fQueueChangesAllowed = false;
            PrintQueue printQueue = null;

            printQueue = GetPrintQueue(
                sPrintQueueName, 
                PrintSystemDesiredAccess.UsePrinter, 
                out fQueueChangesAllowed,
               notifyUserOnFailure);

            return ((null != printQueue)
                ? new SystemPrintingPrintTicket(
                    printQueue, 
                    null, 
                    TypeOfPrintTicket.PrinterDefault, 
                    fQueueChangesAllowed) 
                    : null);
        }

        // Also see: GetUserDefaultSystemPrintingPrintTicketForQueueAsAdmin
        static public SystemPrintingPrintTicket GetSystemPrintingPrintTicketForQueueAndTicket(
            string sPrintQueueName, 
            PrintTicket theTicket, 
            bool notifyUserOnFailure)
        {
            bool fQueueChangesAllowed = false;
            PrintQueue printQueue = null;

            printQueue = GetPrintQueue(
                sPrintQueueName, 
                PrintSystemDesiredAccess.UsePrinter, 
                out fQueueChangesAllowed,
               notifyUserOnFailure);

            return ((null != printQueue)
                ? new SystemPrintingPrintTicket(
                    printQueue, 
                    theTicket, 
                    TypeOfPrintTicket.Incoming, 
                    fQueueChangesAllowed) 
                    : null);
        }

        static public PrintQueue GetPrintQueue(
            string sPrintQueueName,
            PrintSystemDesiredAccess eDesiredAccess,
            out bool fQueueChangesAllowed,
            bool notifyUserOnFailure)
        {
            string sActualPrintQueueName = sPrintQueueName;
            // A null or empty name falls back to the local default queue, whose name is used both
            // for opening the queue and by the enumeration fallback further down.
            if ((null == sPrintQueueName) || (0 == sPrintQueueName.Length))
            {
                using (PrintQueue defaultPrintQueue = LocalPrintServer.GetDefaultPrintQueue())
                {
                    sActualPrintQueueName = defaultPrintQueue.Name;
                }
            }

            PrintQueue printQueue = null;
            // Only an administrative open can allow changes. Every fallback to UsePrinter below
            // clears this flag, so a downgraded open always produces a read-only wrapper.
            fQueueChangesAllowed =
                (eDesiredAccess == PrintSystemDesiredAccess.AdministratePrinter);

            using (LocalPrintServer printServer = new LocalPrintServer())
            {
                // A retry that fails in the inner handler lands in the outer one, which goes on to
                // the enumeration fallback.
                try
                {
                    try
                    {
                        if (DoesNameContainServer(sActualPrintQueueName))
                        {
                            // Drops the leading two backslashes. "\\srv\q" becomes "srv\q", which
                            // splits into server "srv" and queue "q". A name with no second backslash
                            // leaves toks[1] out of range, and the outer catch handles it.
                            string sActualPrintQueueNamePiece = sActualPrintQueueName.Substring(2);
                            string[] toks = sActualPrintQueueNamePiece.Split('\\');
                            string sServerName = toks[0];
                            string sQueueName = toks[1];

                            if (sServerName.StartsWith("http://", StringComparison.InvariantCulture))
                            {
                                // This is a IPP case and needs special preprocessing
                                sServerName = toks[0].Substring(7);
                            }

                            sServerName = @"\\" + sServerName;

                            using (PrintServer printServer2 = new PrintServer(sServerName))
                            {
                                if (null != printServer2)
                                {
                                    try
                                    {
                                        printQueue =
                                            new PrintQueue(printServer2, sQueueName, eDesiredAccess);
                                    }
                                    catch (PrintQueueException ex)
                                    {
                                        string sTraceError = ex.Message;

                                        printQueue = new PrintQueue(
                                            printServer2,
                                            sQueueName,
                                            PrintSystemDesiredAccess.UsePrinter);
                                        fQueueChangesAllowed = false;
                                    }
                                    catch (Exception)
                                    {
                                        // We probably can't create a queue with access rights, but could with UsePrinter
                                        try
                                        {
                                            printQueue = new PrintQueue(
                                                printServer2,
                                                sQueueName,
                                                PrintSystemDesiredAccess.UsePrinter);
                                            fQueueChangesAllowed = false;
                                        }
                                        catch (Exception ex)
                                        {
                                            string sTraceError = ex.Message;
                                        }
                                    }
                                }
                            }
                        }
                        else
                        {
                            printQueue = new PrintQueue(printServer, sActualPrintQueueName, eDesiredAccess);
                        }
                    }
                    catch (PrintQueueException ex)
                    {
                        string sTraceError = ex.Message;

                        printQueue = new PrintQueue(printServer, sActualPrintQueueName,
                            PrintSystemDesiredAccess.UsePrinter);
                        fQueueChangesAllowed = false;
                    }
                }
                catch (Exception)
                {
                    // We probably can't create a queue with access rights, but could with UsePrinter
                    try
                    {
                        printQueue = new PrintQueue(printServer, sActualPrintQueueName,
                            PrintSystemDesiredAccess.UsePrinter);
                        fQueueChangesAllowed = false;
                    }
                    catch (Exception ex)
                    {
                        string sTraceError = ex.Message;

                        // We can't first chance creating the queue by using P/Invokes because we would 
                        // be calling an eDesiredAccess=AdministratePrinter dependent API.
                        // Just try to open up the API now with this fallback code
                        // Find every printqueue on the specified printserver and compare the selected printqueue against 
                        // those (case insensitive) based on the request desired access.
                        try
                        {
                            // As a last resort, every queue on the local server is scanned, and
                            // the first one whose name matches without regard to case is used. If
                            // nothing matches, null is returned.
                            using (PrintQueueCollection printQueues = printServer.GetPrintQueues())
                            {
                                foreach (PrintQueue printQueueEach in printQueues)
                                {
                                    if (printQueueEach.Name.Equals(sActualPrintQueueName, StringComparison.OrdinalIgnoreCase))
                                    {
                                        printQueue = printQueueEach;
                                        fQueueChangesAllowed = false;
                                        break;
                                    }
                                }
                            }
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
            }

            return printQueue;
        }

        static private bool DoesNameContainServer(string sActualPrintQueueName)
        {
            // A name must be longer than two characters and start with two backslashes to be
            // treated as server-qualified. A bare "\\" counts as local.
            if ((sActualPrintQueueName.Length > 2) && 
                (sActualPrintQueueName[0] == '\\') && 
                (sActualPrintQueueName[1] == '\\'))
            {
                return true;
            }

            return false;
        }

        /////////////////////////////////////////////////////////////////////
        // Private Implementation for SystemPrintingPrintTicket
        /////////////////////////////////////////////////////////////////////
        private PrintQueue _printQueue;
        private bool _fQueueChangesPending;
        private PrintTicket _ticket;
        private PrintCapabilities _capabilities;
        private XDocument _XDocCapabilities;

        private bool _fQueueChangesAllowed = true;
        private bool _fUserPrintTicketTargeted = true;

        // When there was a defect (6546) raised (in CR*2.0.0) to support this API for Word,
        // we were trying to put the correct values in call to PStar's GetMediaIndicesFromPrintTicketString, 
        //      GetNUpIndex and GetChromaticIndexFromPrintTicketString.
        // 
        // Since none of those calls really are highly dependent upon the Word usage, we generalized it
        // to any known app that might be using this support.
        // 
        // For now this is almost always AbstractPrintTicketForUseWithAppAndDriverType.E_PT_NOT_FOR_USE_WITH_PSA
        // 
        // PSAServer is the only time this has to be set kind of unique value.
        private AbstractPrintTicketForUseWithAppAndDriverType _eForUseWithAppAndDriverType = 
            AbstractPrintTicketForUseWithAppAndDriverType.E_PT_NOT_FOR_USE_WITH_PSA;

        private SystemPrintingPrintTicket(
            PrintQueue printQueue,
            PrintTicket theTicket,
            TypeOfPrintTicket eTypeOfPrintTicketToUse,
            bool fQueueChangesAllowed)
        {
            _printQueue = printQueue;
            _fQueueChangesAllowed = fQueueChangesAllowed;
            _fQueueChangesPending = false;

            // Source priority is: the incoming ticket when one was supplied, then the user ticket
            // unless the printer default was asked for, then the printer default ticket, and last
            // a ticket built from the driver's defaults.
            if ((TypeOfPrintTicket.Incoming == eTypeOfPrintTicketToUse) &&
                (null != theTicket))
            {
                _ticket = theTicket;
                _fUserPrintTicketTargeted = false;
                // An incoming ticket belongs to the caller and not to the queue, so commits are
                // always turned off for it, even when the queue was opened as administrator.
                _fQueueChangesAllowed = false;
            }
            else if ((TypeOfPrintTicket.PrinterDefault != eTypeOfPrintTicketToUse) &&
                     (null != _printQueue.UserPrintTicket))
            {
                _ticket = _printQueue.UserPrintTicket;
                _fUserPrintTicketTargeted = true;
            }
            else if (null != _printQueue.DefaultPrintTicket)
            {
                _ticket = _printQueue.DefaultPrintTicket;
                _fUserPrintTicketTargeted = false;
            }
            else
            {
                ObrefenDebug.Assert(
                    false,
                    "No PrintTicket available from the Queue settings!");

                _ticket = new PrintTicket();

                // Initialize with defaults from printer and driver
                _ticket = _printQueue.MergeAndValidatePrintTicket(_ticket, null, PrintTicketScope.JobScope).ValidatedPrintTicket;
                _fUserPrintTicketTargeted = true;
            }

            // Capabilities are loaded once, here. Every later query reads this cached copy, so
            // capability changes made at the printer after construction are not seen.
            _capabilities = _printQueue.GetPrintCapabilities();
            try
            {
                _XDocCapabilities =
                    XDocument.Load(_printQueue.GetPrintCapabilitiesAsXml());
            }
            catch (Exception e)
            {
                ObrefenDebug.Assert(false, "Unable to load capabilities XML\n\n" + e.Message);
                // When the capabilities XML fails to load, the cached document stays null. Every
                // XML based query afterwards then receives null instead of a document.
                _XDocCapabilities = null;
            }
        }

        public void Dispose()
        {
            // Disposing releases the wrapped queue, so this object cannot be used after Dispose.
            _printQueue.Dispose();
        }

        // Useful primarily for troubleshooting purposes.  Saves from having
        // to use a heavy weight spooler debugging, if that's even necessarily
        // an option.
        public MemoryStream GetUserDefaultPrintTicketAsXmlStream()
        {
            // UserPrintTicket can be null on some queues, in which case this throws.
            return _printQueue.UserPrintTicket.GetXmlStream();
        }

        // See comment of GetUserDefaultPrintTicketAsXmlStream.
        public MemoryStream GetPrinterDefaultPrintTicketAsXmlStream()
        {
            return _printQueue.DefaultPrintTicket.GetXmlStream();
        }

        public MemoryStream GetPrintTicketXmlStream()
        {
            return _ticket.GetXmlStream();
        }

        public MemoryStream GetPrintCapabilitiesXmlStream()
        {
            return _printQueue.GetPrintCapabilitiesAsXml();
        }

        /// <summary>
        /// Value changes will not be commited unless this method returns true.
        /// </summary>
        public bool PrintTicketChanged
        {
            get { return _fQueueChangesPending; }
        }

        public byte[] ConvertPrintTicketToDevMode(
            PrintTicketConverter ptConverter, 
            BaseDevModeType devModeType)
        {
            // The converter is supplied by the caller, and the conversion reflects the ticket as
            // edited so far, whether or not it has been committed.
            byte[] bytesDevMode = ptConverter.ConvertPrintTicketToDevMode(_ticket, devModeType);
            // Converting the ticket to a DEVMODE hands the changes off by another route, so
            // pending changes are cleared and a later commit will not write them to the queue.
            _fQueueChangesPending = false;
            return bytesDevMode;
        }

        #region Document-scoped features

        // We currently only need these print ticket features. If we need more just copy/paste from PrintTicket.cs

        // System.Printing.PrintTicket.Duplexing
        public Duplexing? Duplexing
        {
            get { return _ticket.Duplexing; }
            set { _ticket.Duplexing = value; }
        }

        // System.Printing.PrintTicket.OutputColor
        public OutputColor? OutputColor
        {
            get { return _ticket.OutputColor; }
            set { _ticket.OutputColor = value; }
        }

        // System.Printing.PrintTicket.PagesPerSheet
        public Int32? PagesPerSheet
        {
            get { return _ticket.PagesPerSheet; }
            set { _ticket.PagesPerSheet = value; }
        }

        // System.Printing.PrintTicket.Stapling
        public Stapling? Stapling
        {
            get { return _ticket.Stapling; }
            set { _ticket.Stapling = value; }
        }
        #endregion

        /// <summary>
        /// Get a description of the feature used by convenience methods.
        /// </summary>
        /// <param name="sFeature">Feature name</param>
        /// <returns></returns>
        public PrintTicketFeatureDescription GetFeatureDescriptionForFeatureName(string sFeature)
        {
            return PrintTicketCommon.GetFeatureDescriptionForFeatureName(sFeature, _eForUseWithAppAndDriverType);
        }

        /// <summary>
        /// Get a description of the feature used by convenience methods.
        /// </summary>
        /// <param name="eFeature">Feature</param>
        /// <returns></returns>
        public PrintTicketFeatureDescription GetFeatureDescriptionForFeatureEnum(AbstractPrintTicketFeature eFeature)
        {
            return PrintTicketCommon.GetFeatureDescriptionForFeatureEnum(eFeature, _eForUseWithAppAndDriverType);
        }

        public bool IsSecurePrintSupported()
        {
            XDocument xDocCaps = GetPrintCapabilitiesAsXmlDocument();

            return PrintTicketCommon.IsSecurePrintSupported(xDocCaps);
        }


        public bool IsSupportedPrintTicketFeature(string sPrintTicketFeatureName)
        {
            // Something has probably gone very wrong if this fails.
            PrintTicketFeatureDescription featureDescription = GetFeatureDescriptionForFeatureName(sPrintTicketFeatureName);

            if (null == featureDescription)
            {
                return false;
            }

            // 
            // Going from 1.1 to 2.1 schema for the PrintTicket varies the support for the features in some cases. When
            // issued with PrintTicket v1.1 the request to get a capabilities node for the feature will just return a
            // null for the node in the PrintCapabilities. So we test if the PrintTicket namespace will support this
            // feature as a backup when we would otherwise throw an assert. This is really only an issue for secure
            // print support, so really only an issue if the device doesn't support v2.
            //
            // First we check for incompatibilities based on the namespace in use. Note what we are namespace checking
            // against in this first check is the PrintTicket document and not the PrintCapabilities document.
            //
            if (featureDescription.Namespace == PrintTicketNamespace.PSKV11)
            {
                XNamespace pskv11Namespace = PrintTicketFeatureDescription.GetNamespace(PrintTicketNamespace.PSKV11);
                string prefix = this.GetPrintCapabilitiesAsXmlDocument().Root.GetPrefixOfNamespace(pskv11Namespace);

                if (null == prefix)
                {
                    ObrefenDebug.Assert(
                        (featureDescription.AbstractFeature == AbstractPrintTicketFeature.E_PT_Passcode) ||
                        (featureDescription.AbstractFeature == AbstractPrintTicketFeature.E_PT_PasscodeString),
                        "Unexpectedly exiting due to the lack of support for v1.1 PrintTicket namespace in the PrintTicket for this feature:\r\n" +
                        featureDescription.FeatureName);

                    return false;
                }
            }

            // System.Printing.PrintCapabilities is a subclass of System.Printing.PrintTicket
            switch (featureDescription.AbstractFeature)
            {
                // Based on public API!!
                case AbstractPrintTicketFeature.E_PT_SimpleSecurePrint:
                    return this.IsSecurePrintSupported();

                // Based on public API!!
                case AbstractPrintTicketFeature.E_PT_Duplex:
                    return ( _capabilities.DuplexingCapability.Count > 0 );

                // Based on public API!!
                case AbstractPrintTicketFeature.E_PT_Collate:
                    return ( _capabilities.CollationCapability.Count > 0 );

                // Based on public API!!
                case AbstractPrintTicketFeature.E_PT_OutputColor:
                    return ( _capabilities.OutputColorCapability.Count > 0 );

                // Based on public API!!
                case AbstractPrintTicketFeature.E_PT_MediaSize:
                    return ( _capabilities.PageMediaSizeCapability.Count > 0 );

                // Based on public API!!
                case AbstractPrintTicketFeature.E_PT_MediaType:
                    return ( _capabilities.PageMediaTypeCapability.Count > 0 );

                // Based on public API!!
                case AbstractPrintTicketFeature.E_PT_Staple:
                    return ( _capabilities.StaplingCapability.Count > 0 );

                // Based on public API!!  For amusement purposes, note that there is no MinCopyCount
                case AbstractPrintTicketFeature.E_PT_Copies:
                    return ( (_capabilities.MaxCopyCount == null) || 
                             ((int)_capabilities.MaxCopyCount) <= 0)
                                 ? false 
                                 : true;

                // Based on public API!!
                case AbstractPrintTicketFeature.E_PT_Orientation:
                    return ( _capabilities.PageOrientationCapability.Count > 0 );

                case AbstractPrintTicketFeature.E_PT_InputBin:
                case AbstractPrintTicketFeature.E_PT_MediaColor:
                case AbstractPrintTicketFeature.E_PT_JobOutputBin:
                case AbstractPrintTicketFeature.E_PT_JobIdentification:
                case AbstractPrintTicketFeature.E_PT_JobHolePunch:
                case AbstractPrintTicketFeature.E_PT_Fold:
                case AbstractPrintTicketFeature.E_PT_PageBorderless:
                case AbstractPrintTicketFeature.E_PT_JobObrefenCompleteDocSettings:
                case AbstractPrintTicketFeature.E_PT_JobObrefenPublicDocSettings:
                    return PrintTicketCommon.IsSupportedBasedOnXmlCapabilityNodeQuery(
                        GetPrintCapabilitiesAsXmlDocument(), featureDescription);

                case AbstractPrintTicketFeature.E_PT_Passcode:
                    return PrintTicketCommon.IsSupportedPasscodeFeature(
                        GetPrintCapabilitiesAsXmlDocument(), featureDescription, 
                        GetCapabilitiesOptionFeature(sPrintTicketFeatureName));

                case AbstractPrintTicketFeature.E_PT_NUp:
                {
                    IList<OptionValueCapability> capabilitiesOptions
                        = GetCapabilitiesOptionFeature(sPrintTicketFeatureName);

                    // N-up needs both the public PagesPerSheet capability and at least one option
                    // in the capabilities XML.
                    return ((null != capabilitiesOptions) &&
                            (_capabilities.PagesPerSheetCapability.Count > 0) &&
                            (capabilitiesOptions.Count() > 0)) ? true : false;
                }

                case AbstractPrintTicketFeature.E_PT_Resolution:
                {
                    IList<OptionValueCapability> capabilitiesResolutions
                        = GetCapabilitiesOptionFeature(sPrintTicketFeatureName);

                    // Unlike the N-up case, a null option list is not checked for here.
                    return ((capabilitiesResolutions.Count() > 0)
                         ? true
                         : false);
                }

                // We can directly test for the PasscodeString feature, as we have 
                // no fallback for it.  Thus we are more vigorous about testing for
                // the whole JobPasscode tree, and not just PasscodeString specifically
                case AbstractPrintTicketFeature.E_PT_PasscodeString:
                {
                    bool fResult = PrintTicketCommon.IsSupportedBasedOnXmlCapabilityNodeQuery(
                        GetPrintCapabilitiesAsXmlDocument(), featureDescription);

                    if (fResult)
                    {
                        // PasscodeString is reported supported only when its own node exists and
                        // the whole JobPasscode feature is supported as well; this recursive call
                        // runs the passcode check.
                        fResult = this.IsSupportedPrintTicketFeature("JobPasscode");
                    }

                    return fResult;
                }

                default:
                    ObrefenDebug.Assert(
                        false,
                        "Unexpected feature:\r\n" + sPrintTicketFeatureName);
                    return false;
            }
        }

        // 3 Possible ways of getting this--public API, parsing PrintTicket Xml,
        // and parsing PrintCapabilities Xml.  We'll just pick whichever is
        // easiest for each supported feature.
        public string GetFeatureDisplayName(string sPrintTicketFeatureName)
        {
            return PrintTicketCommon.GetFeatureDisplayNameFromXml(
                GetPrintCapabilitiesAsXmlDocument(), sPrintTicketFeatureName, _eForUseWithAppAndDriverType);
        }

        ////////////////////////////////////////////////////////////////
        // IAbstractPrintTicket - Get returns
        ////////////////////////////////////////////////////////////////

        #region IAbstractPrintTicket Get returns

        // In this simplified scheme the only OptionFeature supported with an 
        // Int returns is:
        //   JobCopiesAllDocuments
        public int GetCurrentValueIntegerFeature(string sPrintTicketFeatureName)
        {
            // Only the copy count is handled as an integer feature. Any other name gives 0 after
            // an assert.
            if ("JobCopiesAllDocuments" != sPrintTicketFeatureName)
            {
                ObrefenDebug.Assert(false, "Attempting to get value for unsupported feature " + sPrintTicketFeatureName);
                return 0;
            }

            if (_ticket.CopyCount != null)
            {
                return _ticket.CopyCount.Value;
            }
            else
            {
                ObrefenDebug.Assert(false, "System.Printing.PrintTicket.CopyCount doesn't have a value!");
                return 0;
            }
        }


        // In this simplified scheme an OptionFeature supported with a string 
        // returns is:
        //   JobCopiesAllDocuments - You'll be using GetCurrentValueIntegerFeature
        //                           instead in this case
        //   JobDuplex
        //   JobNUp
        //   JobCollate
        //   JobMedia
        //   JobOutputTray
        //   Finisher
        //   Resolution          
        //   PrintingOffsetType
        //   DocumentCover - except this isn't an OptionFeature as far as 
        //                   PSCore is concerned???!?
        public string GetCurrentValueOptionFeature(string sPrintTicketFeatureName)
        {
            string sScratchString = "";

            PrintTicketFeatureDescription featureDescription = GetFeatureDescriptionForFeatureName(sPrintTicketFeatureName);
            if (null == featureDescription)
            {
                return null;
            }

            switch (featureDescription.AbstractFeature)
            {
                // The public properties are nullable, so an unset value turns into an empty string
                // here and not into "Unknown". Only "Unknown" triggers the XML fallback further
                // down.
                case AbstractPrintTicketFeature.E_PT_NUp:
                    sScratchString = _ticket.PagesPerSheet.ToString();
                    break;

                case AbstractPrintTicketFeature.E_PT_Duplex:
                    sScratchString = _ticket.Duplexing.ToString();
                    break;

                case AbstractPrintTicketFeature.E_PT_Collate:
                    sScratchString = _ticket.Collation.ToString();
                    break;

                case AbstractPrintTicketFeature.E_PT_OutputColor:
                    sScratchString = _ticket.OutputColor.ToString();
                    break;

                case AbstractPrintTicketFeature.E_PT_MediaType:
                    sScratchString = _ticket.PageMediaType.ToString();
                    break;

                case AbstractPrintTicketFeature.E_PT_Staple:
                    sScratchString = _ticket.Stapling.ToString();
                    break;

                case AbstractPrintTicketFeature.E_PT_Orientation:
                    sScratchString = _ticket.PageOrientation.ToString();
                    break;

                case AbstractPrintTicketFeature.E_PT_InputBin:
                    sScratchString = _ticket.InputBin.ToString();
                    break;

                case AbstractPrintTicketFeature.E_PT_Resolution:
                {
                    PageResolution pagePixelResolution = _ticket.PageResolution;
                    // Builds an option name from the resolution, for example 600 by 600 gives
                    // "Res_600x600". A missing axis gives an empty number, and no resolution an
                    // empty string.
                    sScratchString = pagePixelResolution == null ? "" : "Res_" + pagePixelResolution.X.ToString() + "x" + pagePixelResolution.Y.ToString();
                    break;
                }

                case AbstractPrintTicketFeature.E_PT_MediaSize:
                    // We parse our options as the PageMediaSizeName or duplicate entries
                    // will show up as selected.
                    sScratchString = _ticket.PageMediaSize.PageMediaSizeName.ToString();
                    break;

                // Leftover cases discovered not to support PrintTicket.  In this 
                // case we'll be defaulting out, then forcing this code to run anyway.
                case AbstractPrintTicketFeature.E_PT_MediaColor:
                case AbstractPrintTicketFeature.E_PT_JobOutputBin:
                case AbstractPrintTicketFeature.E_PT_JobIdentification:
                case AbstractPrintTicketFeature.E_PT_JobHolePunch:
                case AbstractPrintTicketFeature.E_PT_Fold:
                case AbstractPrintTicketFeature.E_PT_PageBorderless:
                case AbstractPrintTicketFeature.E_PT_Passcode:
                    sScratchString = PrintTicketCommon.GetCurrentValueAsString(
                        GetPrintTicketAsXmlXElement(),
                        featureDescription.FeatureName,
                        featureDescription.Namespace,
                        featureDescription.CurrentValueNodeType) ?? "";
                    break;

                default:
                    ObrefenDebug.Assert(false, "Unreachable");
                    break;
            }
            // "Unknown" means the public API could not map the value. The value is then read from
            // the ticket XML, and an empty string takes the place of null when that fails too.
            if (sScratchString.Equals("Unknown", StringComparison.InvariantCultureIgnoreCase))
            {
                sScratchString = PrintTicketCommon.GetCurrentValueAsString(
                    GetPrintTicketAsXmlXElement(),
                    featureDescription.FeatureName,
                    featureDescription.Namespace,
                    featureDescription.CurrentValueNodeType);
                ObrefenDebug.Assert((null != sScratchString),
                    "Value returned by System.Printing.PrintTicket method is 'unknown', which " +
                    "probably means that we need to implement code to look it up. Couldn't get " +
                    "the value as a string by parsing the XML either.",
                    "sSelectedPrintTicketOption != null");

                if (null == sScratchString)
                {
                    sScratchString = "";
                }
            }

            return sScratchString;
        }

        // Similar to above case right now the only thing we use this for is media size,
        // which is why we didn't bother to make a nice integrated font size feature,
        // especially since we are having so much trouble getting support for getting
        // the font size to work out of.  (We should have a switch similar to above 
        // which calls the right internal function.)
        public MediaSizeFeatureValue GetCurrentValueMediaSizeFeature(string sPrintTicketFeatureName)
        {
            return PrintTicketCommon.GetCurrentValueMediaSizeFeatureFromXml(GetPrintTicketAsXmlXElement(), sPrintTicketFeatureName, _eForUseWithAppAndDriverType);
        }

        // Get a structure containing the minimum and maximum values for 
        // the following:
        //    JobCopiesAllDocuments
        //    JobPasscodeString
        public RangeCapabilityWRT GetRangeCapability(string sPrintTicketFeatureName)
        {
            if ("JobCopiesAllDocuments" == sPrintTicketFeatureName)
            {
                // There is no MinCopyCount!
                int iMinimum = 1;
                int? iMaxPossible  = _capabilities.MaxCopyCount;

                if (iMaxPossible != null)
                {
                    int icount = (int) iMaxPossible; 

                    return new RangeCapabilityWRT { iMin = iMinimum, iMax = icount };
                }
                else
                {
                    ObrefenDebug.Assert(false, "System.Printing.MaxCopyCount doesn't return a value!");
                    return ( default(RangeCapabilityWRT));
                }
            }
            else if ("JobPasscodeString" == sPrintTicketFeatureName)
            {
                return PrintTicketCommon.GetJobPasscodeStringRangeCapability(
                    GetPrintCapabilitiesAsXmlDocument(), sPrintTicketFeatureName);
            }
            else
            {
                ObrefenDebug.Assert(
                    false,
                    "Attempting to get range capability for unsupported feature " + sPrintTicketFeatureName);
                return ( default(RangeCapabilityWRT));
            }
        }

        // The options in:
        //     GetCurrentValueOptionFeature
        // exactly match these capabilities options.  You can use either of
        // these directly depending on whether you are reflecting the actual
        // printer setting (CurrentValueTicketOption) or you want to replicate a 
        // setting in another system (CapabilitiesOption)
        public IList<OptionValueCapability> GetCapabilitiesOptionFeature( string sPrintTicketFeatureName)
        {
            return PrintTicketCommon.GetCapabilitiesOptionFeatureFromXml(GetPrintCapabilitiesAsXmlDocument(), GetPrintTicketAsXmlXElement(), sPrintTicketFeatureName, _eForUseWithAppAndDriverType);
        }

        // Since there is a limitation in the current structure that doesn't allow us
        // to have variable types not already defined for GetCapabilitiesOptionFeature
        // we need to have the media size stuff come back as its own thing. Similarly
        // we need a SetCurrentValue that correspondingly takes integers. 
        //
        // This should only be used for JobMedia, as there are some magic values that
        // show up in the PrintTicket indicating custom sizes / defaults.  Expects
        // integral micron values for media sizes, which for display purposes should
        // be the same as the 1/1000's of a mm second customary measurement provided
        // above.
        public IList<MediaSizeOptionValueCapability> GetCapabilitiesMediaSizeFeature(string sPrintTicketFeatureName)
        {
            return PrintTicketCommon.GetCapabilitiesMediaSizeFeatureFromXml(GetPrintCapabilitiesAsXmlDocument(), GetPrintTicketAsXmlXElement(), sPrintTicketFeatureName, _eForUseWithAppAndDriverType);
        }
        #endregion

        /// <summary>
        /// Sets the value of a document level feature.
        /// </summary>
        /// <param name="sPrintTicketFeatureName"></param>
        /// <param name="iNewValue"></param>
        public void SetCurrentValueIntegerFeature(string sPrintTicketFeatureName, int iNewValue)
        {
            if ("JobCopiesAllDocuments" != sPrintTicketFeatureName)
            {
                ObrefenDebug.Assert(false, "Attempting to set value for unsupported feature " + sPrintTicketFeatureName);
                return;
            }
            _ticket.CopyCount = iNewValue;
            _fQueueChangesPending = true;
        }

        // Override the current value for a given feature as an option string.
        // Note that this means the sValue needs to come in as a modified version
        // of PrintTicketConstants rather than a simple integer.
        public void SetCurrentValueOptionFeature(string sPrintTicketFeatureName, string sPrintTicketOptionName)
        {
            XElement ticketTree = null;
            // The result is not checked for null before use, so an unknown feature name throws
            // here instead of being ignored.
            PrintTicketFeatureDescription featureDescription = GetFeatureDescriptionForFeatureName(sPrintTicketFeatureName);
            bool fBestEffortByUsingFallbackIfNamespaceInvalid = true;

            // N-up sets PagesPerSheet through the public API. The option name must then parse as
            // an integer, for example "4", or Convert throws.
            if (AbstractPrintTicketFeature.E_PT_NUp == featureDescription.AbstractFeature)
            {
                _ticket.PagesPerSheet = Convert.ToInt32(sPrintTicketOptionName);
            }
            else
            {
                ticketTree = PrintTicketCommon.SetCurrentValueOptionFeature(GetPrintCapabilitiesAsXmlDocument(), GetPrintTicketAsXmlXElement(), 
                    sPrintTicketFeatureName, sPrintTicketOptionName, fBestEffortByUsingFallbackIfNamespaceInvalid, _eForUseWithAppAndDriverType, 
                    new DefaultLogger(""));
            }

            if (null != ticketTree)
            {
                SavePrintTicket(ticketTree);
            }

            _fQueueChangesPending = true;
        }

        // Since there is a limitation in the current structure that doesn't allow us
        // to have variable types not already defined for SetCurrentValueOptionFeature
        // we need to have the media size stuff come in as its own thing. Similarly
        // we need a GetCapabilitiesMediaSizeFeature that correspondingly shows integer
        // options. 
        //
        // This should only be used for JobMedia, as there are some magic values that
        // show up in the PrintTicket indicating custom sizes / defaults.  Expects
        // integral micron values for media sizes, which for display purposes should
        // be the same as the 1/1000's of a mm second customary measurement provided
        // above.
        public void SetCurrentValueMediaSizeFeature(
            string sPrintTicketFeatureName, 
            string sPrintTicketOptionName, 
            int iWidthInMicrons, 
            int iHeightInMicrons)
        {
            bool fBestEffortByUsingFallbackIfNamespaceInvalid = true;
            // Sizes are given in microns; for example A4 is 210000 by 297000.
            XElement ticketTree = PrintTicketCommon.SetCurrentValueMediaSizeFeature(GetPrintCapabilitiesAsXmlDocument(), GetPrintTicketAsXmlXElement(), 
                sPrintTicketFeatureName, sPrintTicketOptionName, iWidthInMicrons, iHeightInMicrons, fBestEffortByUsingFallbackIfNamespaceInvalid, _eForUseWithAppAndDriverType);

            if (null != ticketTree)
            {
                SavePrintTicket(ticketTree);
            }

            _fQueueChangesPending = true;
        }

        /// <summary>
        /// Write our changes to the targeted print ticket.
        /// </summary>
        public void CommitPrintTicketChanges()
        {
            // Changes are written only when the queue was opened with administrative access and
            // something was actually modified. The pending flag is cleared either way, so a failed
            // or refused commit is not retried on the next call.
            if (_fQueueChangesAllowed &&
                _fQueueChangesPending)
            {
                // The ticket goes back to whichever queue ticket it was read from. An incoming
                // ticket never reaches this branch, because the constructor turned changes off for
                // it.
                if (_fUserPrintTicketTargeted)
                {
                    _printQueue.UserPrintTicket = _ticket;
                }
                else
                {
                    _printQueue.DefaultPrintTicket = _ticket;
                }

                // Assigning UserPrintTicket or DefaultPrintTicket only changes the local
                // PrintQueue object; Commit is what pushes the change to the spooler.
                _printQueue.Commit();
            }
            _fQueueChangesPending = false;
            
        }

        #region JobObrefenCompleteDocSettings
        /// <summary>
        /// Gets the Base64 encoded version of JobObrefenCompleteDocSettings.
        /// Note: This is apart from JobObrefenPublicDocSettings &amp; is required
        /// only for the external partner secure printing implementation as on 
        /// date
        /// </summary>
        /// <returns>Base64 encoded JobObrefenCompleteDocSettings xml string</returns>
        /// <remarks>Only supports the PRINT_NAMESPACE_VERSION namespace, does not support
        /// PRINT_NAMESPACE_VERSION_2.1
        /// </remarks>
        public string GetCurrentValueBase64EncodedCompleteDocSettings()
        {
            return PrintTicketCommon.GetCurrentValueBase64EncodedCompleteDocSettings(this.GetPrintTicketAsXmlXElement());
        }
        #endregion

        /// <summary>
        /// Gets the Xml equivalent of the Binary JobObrefenPublicDocSettings data that exists
        /// in the job.
        /// </summary>
        /// <returns>Xml formatted JobObrefenPublicDocSettings</returns>
        public string GetJobObrefenPublicDocSettingsXml()
        {
            return PrintTicketCommon.GetJobObrefenPublicDocSettingsXml(this.GetPrintTicketAsXmlXElement());
        }

        /// <summary>
        /// This method sets the JobObrefenPublicDocSettings equivalent of the Xml data passed to it in the 
        /// paramater. Actually saves the migrated Xml as the internal Binary data
        /// </summary>
        /// <param name="sUpdatedJobObrefenPublicDocSettingsXml">The updated public document settings</param>
        public void SetJobObrefenPublicDocSettingsXml(string sUpdatedJobObrefenPublicDocSettingsXml)
        {
            XElement ticketTree =
                PrintTicketCommon.SetJobObrefenPublicDocSettingsXml(GetPrintCapabilitiesAsXmlDocument(),
                                                                  GetPrintTicketAsXmlXElement(),
                                                                  sUpdatedJobObrefenPublicDocSettingsXml);

            if (null != ticketTree)
            {
                SavePrintTicket(ticketTree);
            }
        }

        /// <summary>
        /// Sets string features such as JobPasscodeString and JobSimpeSecurePrintPassword
        /// </summary>
        /// <param name="sPrintTicketFeatureName">The String PrintTicket feature to set</param>
        /// <param name="csNewValue">The new value for the feature</param>
        public void SetCurrentValueStringFeature(string sPrintTicketFeatureName, string csNewValue)
        {
            XElement ticketTree =
                PrintTicketCommon.SetCurrentValueStringFeature(this.GetPrintCapabilitiesAsXmlDocument(),
                                                               this.GetPrintTicketAsXmlXElement(),
                                                               sPrintTicketFeatureName, csNewValue, _eForUseWithAppAndDriverType);

            if (null != ticketTree)
            {
                SavePrintTicket(ticketTree);
            }
        }

        #region JobObrefenCompleteDocSettings
        /// <summary>
        /// This Set method sets the final Base64 encoded JobObrefenCompleteDocSettings
        /// that can be passed on to the Printer Device and can be used by the device to 
        /// print the job as requested by the end user.
        /// <remarks>Only supports the PRINT_NAMESPACE_VERSION namespace, does not support
        /// PRINT_NAMESPACE_VERSION_2.1</remarks>
        /// </summary>
        /// <param name="sNewBase64EncodedCompleteDocSettings">The final base64 encoded complete doc settings</param>
        public void SetCurrentValueBase64EncodedCompleteDocSettings(string sNewBase64EncodedCompleteDocSettings)
        {
            XElement ticketTree =
                PrintTicketCommon.SetCurrentValueBase64EncodedCompleteDocSettings(this.GetPrintCapabilitiesAsXmlDocument(),
                GetPrintTicketAsXmlXElement(), sNewBase64EncodedCompleteDocSettings);

            if (null != ticketTree)
            {
                SavePrintTicket(ticketTree);
            }
        }
        #endregion

        public void RemoveSecurePrintFeature()
        {
            // The secure print elements are removed against the cached capabilities. A null result
            // leaves the ticket unchanged.
            XElement ticketTree = PrintTicketCommon.RemoveSecurePrintFeature(GetPrintCapabilitiesAsXmlDocument(), GetPrintTicketAsXmlXElement());
            if (null != ticketTree)
            {
                SavePrintTicket(ticketTree);
            }
        }

        // May be exposed publicly later if we need other PrintTicketImplementations
        public string GetPrintTicketImplementationNameForDebug()
        {
            return "SystemPrintingPrintTicket";
        }

        // Hard remove
        public void RemovePrintTicketFeature(string sPrintTicketFeatureName)
        {
            PrintTicketFeatureDescription featureDescription
                = GetFeatureDescriptionForFeatureName(sPrintTicketFeatureName);

            if (null == featureDescription)
            {
                return;
            }

            // The feature is removed from a fresh XML copy of the ticket, and only saving that
            // copy changes _ticket.
            XElement ticketTree = GetPrintTicketAsXmlXElement();

            ticketTree = PrintTicketCommon.RemoveFeatureElement(
                ticketTree, 
                featureDescription.FeatureName, 
                featureDescription.Namespace,
                featureDescription.CurrentValueNodeType);

            if (null != ticketTree)
            {
                SavePrintTicket(ticketTree);
            }
        }

        // Easier to use with our purely XML based implementation.  Might also
        // be a really convenient option to provide to the UI for debugging 
        // purposes.
        public string GetPrintTicketAsXmlString(bool prettyPrintedXml)
        {
            string sRawXml;

            using (MemoryStream memStream = _ticket.GetXmlStream())
            {
                // Reads the whole stream in one call. This assumes it starts at position 0 and
                // fits within an int, and it decodes the bytes as UTF-8.
                long lLength = memStream.Length;
                byte[] bytesRawXml = new byte[lLength];
                memStream.Read(bytesRawXml, 0, (int)lLength);
                sRawXml = Encoding.UTF8.GetString(bytesRawXml);
                memStream.Close();
            }

            if ( prettyPrintedXml )
            {
                return XmlUtilities.GetPrettyPrintedXml(sRawXml);
            }

            return sRawXml;
        }

        public XElement GetPrintTicketAsXmlXElement()
        {
            XElement ticketTree = null;

            using (MemoryStream memStream = _ticket.GetXmlStream())
            {
                // A null stream gives a null element, and the callers that pass this on must
                // handle null.
                if (null == memStream)
                {
                    return null;
                }

                ticketTree = XElement.Load(memStream);
                memStream.Close();
            }

            return ticketTree;
        }

        public XElement GetPrintCapabilitiesAsXml()
        {
            return XElement.Load(_printQueue.GetPrintCapabilitiesAsXml());
        }

        // Easier to use with our purely XML based implementation.  Might also
        // be a really convenient option to provide to the UI for debugging 
        // purposes.
        public string GetPrintCapabilitiesAsXmlString(bool prettyPrintedXml)
        {
            MemoryStream memStream = _printQueue.GetPrintCapabilitiesAsXml();
            // The stream is rewound before reading; otherwise the reader can start at the end and
            // return nothing.
            memStream.Position = 0; // seek to begining, otherwise StreamReader.EndOfStream raise exception.
            using (StreamReader reader = new StreamReader(memStream))
            {
                if (prettyPrintedXml)
                {
                    return XmlUtilities.GetPrettyPrintedXml(reader.ReadToEnd());
                }
                else
                {
                    return reader.ReadToEnd();
                }
            }
        }

        // We really want to keep the representations of PrintCapabilities we pass out consistent, so 
        // we always keep around an XDocument for the PrintCapabilities.
        internal XDocument GetPrintCapabilitiesAsXmlDocument()
        {
            return _XDocCapabilities;
        }       

        // We must call this EVERY TIME we modify _ticket because we do not maintain the interface object.
        internal void SavePrintTicket(XElement ticketXmlToSave)
        {
            XmlWriterSettings settings = new XmlWriterSettings();
            settings.Encoding = Encoding.UTF8;

            // Each call replaces _ticket with a new PrintTicket built from the XML, so earlier
            // references to the old ticket no longer see later edits. It also marks changes as
            // pending, which is why the string, public doc settings and secure print setters never
            // set the flag themselves.
            using (MemoryStream memOutStream = new MemoryStream())
            {
                // The stream is rewound after saving because the PrintTicket constructor reads
                // from the current position; without the seek it would see an empty stream.
                ticketXmlToSave.Save(memOutStream);
                memOutStream.Seek(0, SeekOrigin.Begin);
                _ticket = new PrintTicket(memOutStream);
                _fQueueChangesPending = true;
            }
        }

        public IList<string> GetWellKnownPrintTicketFeatureNames()
        {
            return PrintTicketCommon.GetWellKnownPrintTicketFeatureNames();
        }

        public string GetPrintTicketFeatureName(AbstractPrintTicketFeature eFeature)
        {
            return PrintTicketCommon.GetPrintTicketFeatureName(eFeature);
        }

        public string GetCurrentValueStringFeature(string sPrintTicketFeatureName)
        {
            return PrintTicketCommon.GetCurrentValueStringFeature(GetPrintTicketAsXmlXElement(),
                                                                  sPrintTicketFeatureName, _eForUseWithAppAndDriverType);
        }

        public string GetCurrentValueJobSimpleSecurePrintPassword()
        {
            return PrintTicketCommon.GetCurrentValueJobSimpleSecurePrintPassword(
                GetPrintTicketAsXmlXElement());
        }
    }
}
