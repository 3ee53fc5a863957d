/*
 * Implements the abstract print ticket interface using only the raw print ticket and print
 * capabilities XML strings passed to the constructor. Every query or change resolves a feature
 * name to a PrintTicketFeatureDescription and then hands the parsed XML to PrintTicketCommon
 * helpers. Both XML strings are parsed lazily on first use and cached: the ticket as an XElement
 * and the capabilities as an XDocument. Setters take the updated element returned by a helper and
 * pass it to SavePrintTicket. That method rewrites the ticket string, replaces the cached element
 * and raises the pending-change flag. Capabilities are never modified, so their string and cached
 * document stay fixed for the object's lifetime.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Linq;
using System.Linq;

using BrabeVik.PrintHelper;

namespace Obrefen.Printers.Extensions.Common.Utility
{
   /// <summary>
   /// All state lives in memory. CommitPrintTicketChanges does nothing here, so callers read the
   /// edited ticket back through GetPrintTicketAsXmlString.
   /// </summary>
   public sealed class XmlOnlyPrintTicket : IAbstractPrintTicket
   {
      // Variables
      private ILoggingAndAssertions    _loggingUtil;

      /// <summary>
      /// Source of truth for the ticket XML. It is replaced on every save, and the pretty-print
      /// getter reads it directly.
      /// </summary>
      private string                  _sPrintTicketXml              = "";
      private string                  _sPrintCapabilitiesXml        = "";

      /// <summary>
      /// Lazily parsed from _sPrintTicketXml. SavePrintTicket replaces it so the string and the
      /// element always describe the same ticket.
      /// </summary>
      private XElement                _elemPrintTicketXmlElement;

      /// <summary>
      /// Lazily parsed capabilities document. It stays null if parsing failed, so later calls retry
      /// the parse.
      /// </summary>
      private XDocument               _XDocCapabilities;

      /// <summary>
      /// When true, media size setters pass false for the media-size flag even when the feature is
      /// MediaSize.
      /// </summary>
      private bool                    _fForDirectPrintInStoreApp;

      /// <summary>
      /// Set by SavePrintTicket and not cleared anywhere in this class, so PrintTicketChanged stays
      /// true after the first saved change.
      /// </summary>
      private bool                    _fQueueChangesPending;

      /// <summary>
      /// Passed to every PrintTicketCommon lookup so that feature names resolve to descriptions
      /// suited to this app and driver combination.
      /// </summary>
      private AbstractPrintTicketForUseWithAppAndDriverType _eForUseWithAppAndDriverType = AbstractPrintTicketForUseWithAppAndDriverType.E_PT_NOT_FOR_USE_WITH_PSA;


      #region Constructors
      //---------------------------------------------
      public XmlOnlyPrintTicket(string sPrintTicketXml,
                                string sPrintCapabilitiesXml,
                                AbstractPrintTicketForUseWithAppAndDriverType eForUseWithAppAndDriverType,
                                bool fForDirectPrintInStoreApp,
                                string sComponentNameIfXmlConfig)
      {
         // A null or empty component name selects a plain logger. Any other name uses the
         // XML-config logger, which also establishes its singleton.
         if(string.IsNullOrEmpty(sComponentNameIfXmlConfig))
         {
            _loggingUtil = new DefaultLogger("");
         }
         else
         {
            _loggingUtil = XmlConfigLogger.CreateInstanceAndEnsureSingletonIsEstablished(sComponentNameIfXmlConfig);
         }

         _sPrintTicketXml                    = sPrintTicketXml;
         _sPrintCapabilitiesXml              = sPrintCapabilitiesXml;
         _fForDirectPrintInStoreApp          = fForDirectPrintInStoreApp;

         _eForUseWithAppAndDriverType        = eForUseWithAppAndDriverType;
      }
      #endregion

      /// <summary>
      /// Reports whether any setter has saved a change since construction. It is not reset by
      /// CommitPrintTicketChanges.
      /// </summary>
      public bool PrintTicketChanged
      {
         get
         {
            return _fQueueChangesPending;
         }
      }

      //---------------------------------------------
      public bool IsSecurePrintSupported()
      {
         // Secure print support is judged from the capabilities document alone, not from the
         // current ticket.
         return PrintTicketCommon.IsSecurePrintSupported(GetPrintCapabilitiesAsXmlDocument());
      }

      //---------------------------------------------
      public bool IsSupportedPrintTicketFeature(string sPrintTicketFeatureName)
      {
         // Unknown feature names produce no description and are reported as unsupported instead of
         // asserting.
         PrintTicketFeatureDescription featureDescription = GetFeatureDescriptionForFeatureName(sPrintTicketFeatureName);
         if(featureDescription == null)
         {
            return false;
         }

         // v1.1 keyword features exist only if the capabilities root declares a prefix for that
         // namespace. Without one, the feature is reported unsupported before any node query runs.
         if(featureDescription.Namespace == PrintTicketNamespace.PSKV11)
         {
            XNamespace namespaceFromCapabilities        = PrintTicketFeatureDescription.GetNamespace(PrintTicketNamespace.PSKV11);
            string     psdKeywordsNsPrefixInCapabilities = GetPrintCapabilitiesAsXmlDocument().Root.GetPrefixOfNamespace(namespaceFromCapabilities);
            if(psdKeywordsNsPrefixInCapabilities == null)
            {
               // Only the two passcode features are expected to live in the v1.1 namespace, so a
               // missing prefix for any other feature trips this assert.
               _loggingUtil.Assert(((featureDescription.AbstractFeature == AbstractPrintTicketFeature.E_PT_Passcode) ||
                                    (featureDescription.AbstractFeature == AbstractPrintTicketFeature.E_PT_PasscodeString)),
                                    "Unexpectedly exiting due to the lack of support for v1.1 PrintTicket namespace in the PrintTicket for this feature: " + featureDescription.FeatureName);
               return false;
            }
         }

         // Most features are supported when their capability node exists. Some features also
         // require a non-empty option list or a dependent feature.
         switch(featureDescription.AbstractFeature)
         {
            case AbstractPrintTicketFeature.E_PT_SimpleSecurePrint:
            {
               return IsSecurePrintSupported();
            }
            case AbstractPrintTicketFeature.E_PT_Duplex:
            case AbstractPrintTicketFeature.E_PT_Collate:
            case AbstractPrintTicketFeature.E_PT_OutputColor:
            case AbstractPrintTicketFeature.E_PT_MediaSize:
            case AbstractPrintTicketFeature.E_PT_MediaType:
            case AbstractPrintTicketFeature.E_PT_MediaColor:
            case AbstractPrintTicketFeature.E_PT_Staple:
            case AbstractPrintTicketFeature.E_PT_Copies:
            case AbstractPrintTicketFeature.E_PT_Orientation:
            case AbstractPrintTicketFeature.E_PT_InputBin:
            case AbstractPrintTicketFeature.E_PT_JobOutputBin:
            case AbstractPrintTicketFeature.E_PT_JobIdentification:
            case AbstractPrintTicketFeature.E_PT_JobHolePunch:
            case AbstractPrintTicketFeature.E_PT_Fold:
            case AbstractPrintTicketFeature.E_PT_PageBorderless:
            case AbstractPrintTicketFeature.E_PT_JobObrefenCompleteDocSettings:
            case AbstractPrintTicketFeature.E_PT_JobObrefenPublicDocSettings:
            {
               // Support depends only on whether a capability node matching the description's
               // name, namespace and node type can be found.
               return PrintTicketCommon.IsSupportedBasedOnXmlCapabilityNodeQuery(GetPrintCapabilitiesAsXmlDocument(), featureDescription);
            }
            case AbstractPrintTicketFeature.E_PT_Passcode:
            {
               // Passcode support also takes the feature's option list from the capabilities, so
               // the helper can inspect the available options.
               return PrintTicketCommon.IsSupportedPasscodeFeature(GetPrintCapabilitiesAsXmlDocument(), featureDescription, GetCapabilitiesOptionFeature(sPrintTicketFeatureName));
            }
            case AbstractPrintTicketFeature.E_PT_NUp:
            {
               bool fNupSupported = PrintTicketCommon.IsSupportedBasedOnXmlCapabilityNodeQuery(GetPrintCapabilitiesAsXmlDocument(), featureDescription);
               // A null option list counts as zero options, so N-up is reported fully supported
               // only when its node exists and it offers at least one option.
               bool fNumOptionsGtZero = (GetCapabilitiesOptionFeature(sPrintTicketFeatureName)?.Count() ?? 0) > 0;
               bool fNupFullySupported = fNupSupported && fNumOptionsGtZero;
               if(!fNupFullySupported)
               {
                  _loggingUtil.DbgLogErr("JobNUpAllDocumentsContiguously is missing from the PrintCapabilities XML. This happens when the OS hasn't finshed installing a newly added printer when XML Config processing is triggered. Other errors are likely to appear.");
               }
               return fNupFullySupported;
            }
            case AbstractPrintTicketFeature.E_PT_Resolution:
            {
               bool fSupported = PrintTicketCommon.IsSupportedBasedOnXmlCapabilityNodeQuery(GetPrintCapabilitiesAsXmlDocument(), featureDescription);
               // Resolution also needs at least one option, similar to N-up.
               return fSupported && (GetCapabilitiesOptionFeature(sPrintTicketFeatureName).Count() > 0);
            }
            case AbstractPrintTicketFeature.E_PT_PasscodeString:
            {
               bool fSupported = PrintTicketCommon.IsSupportedBasedOnXmlCapabilityNodeQuery(GetPrintCapabilitiesAsXmlDocument(), featureDescription);
               if(fSupported)
               {
                  // The passcode string feature is supported only when its own node exists and the
                  // feature named JobPasscode is supported as well. That second check re-enters
                  // this method.
                  fSupported = IsSupportedPrintTicketFeature("JobPasscode");
               }

               return fSupported;
            }
            default:
            {
               // Features with a description but no case here assert and are reported as
               // unsupported.
               _loggingUtil.Assert(false, "Unexpected feature: " + sPrintTicketFeatureName);
               return false;
            }
         }
      }

      public bool IsSupportedAbstractPrintTicketFeature(AbstractPrintTicketFeature eAbstractFeature)
      {
         PrintTicketFeatureDescription featureDescription = GetFeatureDescriptionForFeatureEnum(eAbstractFeature);
         if(featureDescription == null)
         {
            return false;
         }

         // Converts the enum to its feature name and reuses the name-based check, so both entry
         // points give the same answer.
         return IsSupportedPrintTicketFeature(featureDescription.FeatureName);
      }

      //---------------------------------------------
      public string GetFeatureName(AbstractPrintTicketFeature eAbstractFeature)
      {
         PrintTicketFeatureDescription featureDescription = GetFeatureDescriptionForFeatureEnum(eAbstractFeature);
         if(featureDescription == null)
         {
            // An enum with no description logs and returns an empty string. Name-based methods
            // then treat that empty name as an unknown feature.
            _loggingUtil.Unreachable(string.Format("No FeatureDescription for {0}!", eAbstractFeature));
            return "";
         }
         return featureDescription.FeatureName;
      }

      //---------------------------------------------
      public string GetFeatureDisplayName(string sPrintTicketFeatureName)
      {
         // Display names come from the capabilities XML, not from the ticket.
         return PrintTicketCommon.GetFeatureDisplayNameFromXml(GetPrintCapabilitiesAsXmlDocument(), sPrintTicketFeatureName, _eForUseWithAppAndDriverType);
      }

      //---------------------------------------------
      public int GetCurrentValueIntegerFeature(string sPrintTicketFeatureName)
      {
         // Only the copies feature is handled. Any other name asserts and falls through to the
         // final return of 0.
         if(sPrintTicketFeatureName != "JobCopiesAllDocuments")
         {
            _loggingUtil.Assert(false,
                                 "Attempting to get value for unsupported feature: " + sPrintTicketFeatureName);
         }
         else
         {
            PrintTicketFeatureDescription featureDescription = GetFeatureDescriptionForFeatureName(sPrintTicketFeatureName);
            if(featureDescription != null)
            {
               // Reads the copies value as text from the cached ticket element, using the
               // description's namespace and current-value node shape.
               string sCopies = PrintTicketCommon.GetCurrentValueAsString(GetPrintTicketAsXmlXElement(), featureDescription.FeatureName, featureDescription.Namespace, featureDescription.CurrentValueNodeType);
               if(String.IsNullOrEmpty(sCopies))
               {
                  _loggingUtil.Assert(false,
                                       "XML PrintTicket's JobCopiesAllDocuments doesn't have a value!");
               }
               else
               {
                  int iCopies = 0;
                  // If parsing fails, TryParse leaves iCopies at 0, so a non-numeric value asserts
                  // and returns 0. A missing value also ends at 0, so 0 cannot be told apart from
                  // an error.
                  bool fGotCopies = Int32.TryParse(sCopies, out iCopies);
                  _loggingUtil.Assert(fGotCopies,
                                       "XML PrintTicket's JobCopiesAllDocuments string value failed to parse into integer: " + sCopies);

                  return iCopies;
               }
            }
         }

         // Reached for unsupported features, a missing description or an empty value.
         return 0;
      }

      //---------------------------------------------
      public string GetCurrentValueAbstractOptionFeature(AbstractPrintTicketFeature abstractPrintTicketFeature)
      {
         // An unknown enum yields an empty name, which the next call turns into a null result.
         return GetCurrentValueOptionFeature(GetFeatureName(abstractPrintTicketFeature));
      }

      //---------------------------------------------
      public string GetCurrentValueOptionFeature(string sPrintTicketFeatureName)
      {
         // Starts empty so that unhandled features, after logging, return an empty string rather
         // than null.
         string sSelectedPrintTicketOption = "";

         PrintTicketFeatureDescription featureDescription = GetFeatureDescriptionForFeatureName(sPrintTicketFeatureName);
         if(featureDescription == null)
         {
            // Null, not empty, signals an unknown feature name to callers.
            return null;
         }

         switch(featureDescription.AbstractFeature)
         {
            case AbstractPrintTicketFeature.E_PT_NUp:
            {
               // N-up uses its own reader. A null result becomes an empty string, so the Unknown
               // check below never sees null.
               sSelectedPrintTicketOption = PrintTicketCommon.GetCurrentValueNupAsString(GetPrintTicketAsXmlXElement(), featureDescription.FeatureName, featureDescription.Namespace, featureDescription.CurrentValueNodeType) ?? "";
               break;
            }
            case AbstractPrintTicketFeature.E_PT_Duplex:
            case AbstractPrintTicketFeature.E_PT_Collate:
            case AbstractPrintTicketFeature.E_PT_OutputColor:
            case AbstractPrintTicketFeature.E_PT_MediaSize:
            case AbstractPrintTicketFeature.E_PT_MediaType:
            case AbstractPrintTicketFeature.E_PT_MediaColor:
            case AbstractPrintTicketFeature.E_PT_Staple:
            case AbstractPrintTicketFeature.E_PT_Orientation:
            case AbstractPrintTicketFeature.E_PT_InputBin:
            case AbstractPrintTicketFeature.E_PT_JobOutputBin:
            case AbstractPrintTicketFeature.E_PT_JobIdentification:
            case AbstractPrintTicketFeature.E_PT_JobHolePunch:
            case AbstractPrintTicketFeature.E_PT_Fold:
            case AbstractPrintTicketFeature.E_PT_PageBorderless:
            case AbstractPrintTicketFeature.E_PT_Resolution:
            case AbstractPrintTicketFeature.E_PT_Passcode:
            {
               // All plain option features read the selected option name the same way. A null
               // result is also normalised to an empty string here.
               sSelectedPrintTicketOption = PrintTicketCommon.GetCurrentValueAsString(GetPrintTicketAsXmlXElement(), featureDescription.FeatureName, featureDescription.Namespace, featureDescription.CurrentValueNodeType) ?? "";
               break;
            }                                                
            default:
            {
               _loggingUtil.Unreachable(string.Format("Unhandled feature: {0}", featureDescription.AbstractFeature));
               break;
            }
         }

         // A value of "Unknown", in any casing, triggers a second read through the plain string
         // reader. For N-up this is a different reader from the first pass.
         if(sSelectedPrintTicketOption.Equals("Unknown", StringComparison.InvariantCultureIgnoreCase))
         {
            // This second read can return null. The assert logs that case and the next step
            // restores the empty-string result.
            sSelectedPrintTicketOption = PrintTicketCommon.GetCurrentValueAsString(GetPrintTicketAsXmlXElement(), featureDescription.FeatureName, featureDescription.Namespace, featureDescription.CurrentValueNodeType);
            _loggingUtil.Assert(sSelectedPrintTicketOption != null,
                                 "Value returned by System.Printing.PrintTicket method is 'unknown', which probably means that we need to implement code to look it up. Couldn't get the value as a string by parsing the XML either.");
            if(sSelectedPrintTicketOption == null)
            {
               sSelectedPrintTicketOption = "";
            }
         }

         return sSelectedPrintTicketOption;
      }

      //---------------------------------------------
      public MediaSizeFeatureValue GetCurrentValueMediaSizeFeature(string sPrintTicketFeatureName)
      {
         // Media size values are read from the ticket alone. Capabilities are not consulted.
         return PrintTicketCommon.GetCurrentValueMediaSizeFeatureFromXml(GetPrintTicketAsXmlXElement(), sPrintTicketFeatureName, _eForUseWithAppAndDriverType);
      }

      //---------------------------------------------
      // This function parses the capability XML and gets the RangeCapabilityWRT for a
      // given feature
      //---------------------------------------------
      public RangeCapabilityWRT GetRangeCapability(string sPrintTicketFeatureName)
      {
         // Only copies and the passcode string have ranges. Any other name logs and gets the zero
         // range at the end.
         if(sPrintTicketFeatureName == "JobCopiesAllDocuments")
         {
            PrintTicketFeatureDescription featureDescription = GetFeatureDescriptionForFeatureName(sPrintTicketFeatureName);

            if(featureDescription != null)
            {
               // The capabilities document may use any prefix for the feature's namespace, so the
               // actual prefix is looked up on the root before names are compared.
               XNamespace namespaceFromFeatureDescription  = PrintTicketFeatureDescription.GetNamespace(featureDescription.Namespace);
               // With prefix "psk" and the feature JobCopiesAllDocuments, the node searched for is
               // the top-level element whose name attribute is "psk:JobCopiesAllDocuments". If the
               // root declares no prefix, this value is null and the expected name starts with
               // ":".
               string     nsPrefixInCapabilities           = GetPrintCapabilitiesAsXmlDocument().Root.GetPrefixOfNamespace(namespaceFromFeatureDescription);

               var query = GetPrintCapabilitiesAsXmlDocument().Root.Elements();
               foreach(XElement capabilityNode in query)
               {
                  // Find capability node for JobCopiesAllDocuments
                  if((string)capabilityNode.Attribute("name") == nsPrefixInCapabilities + ":" + sPrintTicketFeatureName)
                  {
                     // The MaxValue property name is qualified with the framework namespace
                     // prefix, which is resolved separately from the feature's prefix.
                     XNamespace            namespaceForRangeCapabilityNode     = PrintTicketFeatureDescription.GetNamespace(PrintTicketNamespace.PSF);
                     string                sPrefixInCapabilitiesRangeNamespace = GetPrintCapabilitiesAsXmlDocument().Root.GetPrefixOfNamespace(namespaceForRangeCapabilityNode);


                     // Find max value element
                     int iMaxPosCopies = 0;
                     // Only direct children of the matched capability node are searched. The first
                     // MaxValue found ends the search.
                     foreach(XElement elem in capabilityNode.Elements())
                     {
                        if((string)elem.Attribute("name") == sPrefixInCapabilitiesRangeNamespace + ":MaxValue")
                        {
                           // Int32.Parse throws on a non-integer value. A MaxValue of "999" gives
                           // the range 1 to 999. The minimum is always 1, not read from the XML.
                           iMaxPosCopies = Int32.Parse(elem.Value);
                           return new RangeCapabilityWRT() { iMin = 1, iMax = iMaxPosCopies };
                        }
                     }
                  }
               }
            }

            // Reached when there is no description, no matching node or no MaxValue child. The
            // zero range then marks the failure.
            _loggingUtil.Unreachable("Failed to find the maximum copies value in the PrintTicket XML");
            return new RangeCapabilityWRT() { iMin = 0, iMax = 0 }; // Belt and suspenders
         }
         else if(sPrintTicketFeatureName == "JobPasscodeString")
         {
            // The passcode string range is computed entirely by the helper from the capabilities
            // document.
            return PrintTicketCommon.GetJobPasscodeStringRangeCapability(GetPrintCapabilitiesAsXmlDocument(), sPrintTicketFeatureName);
         }
         else
         {
            _loggingUtil.Unreachable("Attempting to get range capability for unsupported feature: " + sPrintTicketFeatureName);
         }

         return new RangeCapabilityWRT() { iMin = 0, iMax = 0 }; // Belt and suspenders
      }

      public IList<OptionValueCapability> GetCapabilitiesOptionFeature(string sPrintTicketFeatureName)
      {
         // Both documents are passed, so the helper can relate the capability options to the
         // ticket's current state.
         return PrintTicketCommon.GetCapabilitiesOptionFeatureFromXml(GetPrintCapabilitiesAsXmlDocument(), 
                                                                      GetPrintTicketAsXmlXElement(), 
                                                                      sPrintTicketFeatureName, 
                                                                      _eForUseWithAppAndDriverType);
      }

      public IList<MediaSizeOptionValueCapability> GetCapabilitiesMediaSizeFeature(string sPrintTicketFeatureName)
      {
         return PrintTicketCommon.GetCapabilitiesMediaSizeFeatureFromXml(GetPrintCapabilitiesAsXmlDocument(), 
                                                                         GetPrintTicketAsXmlXElement(), 
                                                                         sPrintTicketFeatureName,
                                                                         _eForUseWithAppAndDriverType);
      }

      public void SetCurrentValueIntegerFeature(string sPrintTicketFeatureName, int iNewValue)
      {
         // As with the getter, only copies can be set as an integer. Any other name logs and
         // leaves the ticket untouched.
         if(sPrintTicketFeatureName != "JobCopiesAllDocuments")
         {
            _loggingUtil.Unreachable("Attempting to set value for unsupported feature " + sPrintTicketFeatureName);
         }
         else
         {
            PrintTicketFeatureDescription featureDescription = GetFeatureDescriptionForFeatureName(sPrintTicketFeatureName);

            // The integer is written as plain decimal text, for example 3 becomes "3".
            string sCopies = String.Format("{0}", iNewValue);

            // A null result means the helper made no update, and the ticket is then left unsaved.
            XElement updatedXmlElement = PrintTicketCommon.SetCurrentValueAsString(GetPrintCapabilitiesAsXmlDocument(),
                                                                                   GetPrintTicketAsXmlXElement(),
                                                                                   sPrintTicketFeatureName, 
                                                                                   featureDescription.Namespace, 
                                                                                   featureDescription.CurrentValueNodeType, 
                                                                                   sCopies, 
                                                                                   false,
                                                                                   true);
            // Saving is skipped on a null result, so the cached ticket, its string and the pending
            // flag stay as they were.
            if(updatedXmlElement != null)
            {
               SavePrintTicket(updatedXmlElement);
            }
         }
      }

      public void SetCurrentValueAbstractOptionFeature(AbstractPrintTicketFeature abstractPrintTicketFeature, string sPrintTicketOptionName)
      {
         // The enum is turned into a feature name first. An unknown enum yields an empty name,
         // which is passed on unchanged.
         SetCurrentValueOptionFeature(GetFeatureName(abstractPrintTicketFeature), sPrintTicketOptionName);
      }

      //---------------------------------------------
      public void SetCurrentValueOptionFeature(string sPrintTicketFeatureName, string sPrintTicketOptionName)
      {
         PrintTicketFeatureDescription featureDescription = GetFeatureDescriptionForFeatureName(sPrintTicketFeatureName);

         // The media-size flag is true only for the MediaSize feature when the ticket is not for
         // direct printing in a store app.
         bool fForMediaSize = (AbstractPrintTicketFeature.E_PT_MediaSize == featureDescription.AbstractFeature) && !_fForDirectPrintInStoreApp;
         XElement updatedXmlElement = PrintTicketCommon.SetCurrentValueOptionFeature(GetPrintCapabilitiesAsXmlDocument(),
                                                                                    GetPrintTicketAsXmlXElement(),
                                                                                    sPrintTicketFeatureName,
                                                                                    sPrintTicketOptionName,
                                                                                    fForMediaSize,
                                                                                    _eForUseWithAppAndDriverType,
                                                                                    _loggingUtil);

         // Any non-null updated element replaces the ticket and marks changes pending.
         if(updatedXmlElement != null)
         {
            SavePrintTicket(updatedXmlElement);
         }
      }

      //---------------------------------------------
      public void SetCurrentValueMediaSizeFeature(string sPrintTicketFeatureName, 
                                                  string sPrintTicketOptionName,
                                                  int    iWidthInMicrons,
                                                  int    iHeightInMicrons)
      {
         PrintTicketFeatureDescription featureDescription = GetFeatureDescriptionForFeatureName(sPrintTicketFeatureName);

         // Uses the same media-size flag rule as SetCurrentValueOptionFeature, here combined with
         // explicit width and height in microns.
         bool fForMediaSize = (AbstractPrintTicketFeature.E_PT_MediaSize == featureDescription.AbstractFeature) && !_fForDirectPrintInStoreApp;
         XElement updatedXmlElement = PrintTicketCommon.SetCurrentValueMediaSizeFeature(GetPrintCapabilitiesAsXmlDocument(),
                                                                                        GetPrintTicketAsXmlXElement(),
                                                                                        sPrintTicketFeatureName,
                                                                                        sPrintTicketOptionName,
                                                                                        iWidthInMicrons,
                                                                                        iHeightInMicrons,
                                                                                        fForMediaSize,
                                                                                        _eForUseWithAppAndDriverType);

         if(updatedXmlElement != null)
         {
            SavePrintTicket(updatedXmlElement);
         }
      }

      /// <summary>
      /// Edits are applied to the in-memory XML as each setter runs, so no commit step remains to
      /// perform.
      /// </summary>
      public void CommitPrintTicketChanges()
      {
         // Do nothing for this implementation
      }

      public string GetCurrentValueBase64EncodedCompleteDocSettings()
      {
         // Reads directly from the cached ticket element. Nothing is taken from capabilities.
         return PrintTicketCommon.GetCurrentValueBase64EncodedCompleteDocSettings(GetPrintTicketAsXmlXElement());
      }

      public string GetJobObrefenPublicDocSettingsXml()
      {
         return PrintTicketCommon.GetJobObrefenPublicDocSettingsXml(GetPrintTicketAsXmlXElement());
      }

      public void SetJobObrefenPublicDocSettingsXml(string sUpdatedJobObrefenPublicDocSettingsXml)
      {
         XElement updatedXmlElement = PrintTicketCommon.SetJobObrefenPublicDocSettingsXml(GetPrintCapabilitiesAsXmlDocument(),
                                                                                        GetPrintTicketAsXmlXElement(),
                                                                                        sUpdatedJobObrefenPublicDocSettingsXml);

         if(updatedXmlElement != null)
         {
            SavePrintTicket(updatedXmlElement);
         }
      }

      public void SetCurrentValueStringFeature(string sPrintTicketFeatureName, string csNewValue)
      {
         XElement updatedXmlElement = PrintTicketCommon.SetCurrentValueStringFeature(GetPrintCapabilitiesAsXmlDocument(),
                                                                                     GetPrintTicketAsXmlXElement(),
                                                                                     sPrintTicketFeatureName, 
                                                                                     csNewValue,
                                                                                     _eForUseWithAppAndDriverType);

         if(updatedXmlElement != null)
         {
            SavePrintTicket(updatedXmlElement);
         }
      }

      public void SetCurrentValueBase64EncodedCompleteDocSettings(string sNewBase64EncodedCompleteDocSettings)
      {
         XElement updatedXmlElement = PrintTicketCommon.SetCurrentValueBase64EncodedCompleteDocSettings(GetPrintCapabilitiesAsXmlDocument(),
                                                                                                         GetPrintTicketAsXmlXElement(),
                                                                                                         sNewBase64EncodedCompleteDocSettings);
         if(updatedXmlElement != null)
         {
            SavePrintTicket(updatedXmlElement);
         }
      }

      public void RemoveSecurePrintFeature()
      {
         // The helper receives the capabilities document as well as the ticket. A null result
         // leaves the ticket unchanged.
         XElement updatedXmlElement = PrintTicketCommon.RemoveSecurePrintFeature(GetPrintCapabilitiesAsXmlDocument(), GetPrintTicketAsXmlXElement());
         if(updatedXmlElement != null)
         {
            SavePrintTicket(updatedXmlElement);
         }
      }

      //---------------------------------------------
      public string GetPrintTicketImplementationNameForDebug()
      {
         return "XmlOnlyPrintTicket";
      }

      //---------------------------------------------
      public void RemovePrintTicketFeature(string sPrintTicketFeatureName)
      {
         // Unknown feature names are ignored silently, with no log or assert.
         PrintTicketFeatureDescription featureDescription = GetFeatureDescriptionForFeatureName(sPrintTicketFeatureName);
         if(featureDescription == null)
         {
            return;
         }

         XElement updatedXmlElement = GetPrintTicketAsXmlXElement();
         // The removal works on the cached ticket element. Whatever the helper returns is saved if
         // it is not null.
         updatedXmlElement = PrintTicketCommon.RemoveFeatureElement(updatedXmlElement, featureDescription.FeatureName, featureDescription.Namespace, featureDescription.CurrentValueNodeType);

         if(updatedXmlElement != null)
         {
            SavePrintTicket(updatedXmlElement);
         }
      }

      public string GetPrintTicketAsXmlString(bool prettyPrintedXml)
      {
         if(prettyPrintedXml)
         {
            // Returns the current string, which reflects every saved change, and leaves the stored
            // string unchanged.
            return XmlUtilities.GetPrettyPrintedXml(_sPrintTicketXml);
         }
         return _sPrintTicketXml;
      }
      
      // Get PrintTicket as XElement
      internal XElement GetPrintTicketAsXmlXElement()
      {
         // Parsed once from the ticket string. A parse failure throws to the caller, unlike the
         // capabilities path. After that, SavePrintTicket keeps this element current.
         if(_elemPrintTicketXmlElement == null)
         {
            _elemPrintTicketXmlElement = XElement.Parse(_sPrintTicketXml);
         }
         return _elemPrintTicketXmlElement;
      }

      public string GetPrintCapabilitiesAsXmlString(bool prettyPrintedXml)
      {
         if(prettyPrintedXml)
         {
            return XmlUtilities.GetPrettyPrintedXml(_sPrintCapabilitiesXml);
         }
         return _sPrintCapabilitiesXml;
      }

      // Get PrintCapabilities as XDocument
      internal XDocument GetPrintCapabilitiesAsXmlDocument()
      {
         // Parse errors are caught and logged together with the full capabilities XML, and null is
         // returned. Callers that go straight to Root then fail at that point.
         if(_XDocCapabilities == null)
         {
            try
            {
               _XDocCapabilities = XDocument.Parse(_sPrintCapabilitiesXml);
            }
            catch(Exception e)
            {
               _loggingUtil.Unreachable(       "Unable to load capabilities XML: " + e.Message + "\n\n" + _sPrintCapabilitiesXml);
               _XDocCapabilities = null;
            }
         }
         return _XDocCapabilities;
      }

      internal void SavePrintTicket(XElement ticketXmlToSave)
      {
         // The output is written through Utf8StringWriter. DisableFormatting keeps the stored
         // ticket compact. The pretty-print getters format a copy only when asked.
         StringWriter ticketXmlTextWriter = new Utf8StringWriter();
         ticketXmlToSave.Save(ticketXmlTextWriter, SaveOptions.DisableFormatting);
         _sPrintTicketXml = ticketXmlTextWriter.ToString();

         // The saved element becomes the cache, so the next read does not re-parse the string just
         // produced.
         _elemPrintTicketXmlElement = ticketXmlToSave;

         // Raising the flag here is what makes PrintTicketChanged report edits from every setter.
         _fQueueChangesPending = true;
      }

      public IList<string> GetWellKnownPrintTicketFeatureNames()
      {
         return PrintTicketCommon.GetWellKnownPrintTicketFeatureNames();
      }

      public string GetPrintTicketFeatureName(AbstractPrintTicketFeature eFeature)
      {
         return PrintTicketCommon.GetPrintTicketFeatureName(eFeature);
      }

      //----------------------------------------------
      public PrintTicketFeatureDescription GetFeatureDescriptionForFeatureName(string sFeature)
      {
         // Lookups pass the app and driver usage type, so the same name can map to different
         // descriptions depending on how the object was constructed.
         return PrintTicketCommon.GetFeatureDescriptionForFeatureName(sFeature, _eForUseWithAppAndDriverType);
      }

      //----------------------------------------------
      public PrintTicketFeatureDescription GetFeatureDescriptionForFeatureEnum(AbstractPrintTicketFeature eFeature)
      {
         return PrintTicketCommon.GetFeatureDescriptionForFeatureEnum(eFeature, _eForUseWithAppAndDriverType);
      }

      //---------------------------------------------
      public string GetCurrentValueStringFeature(string sPrintTicketFeatureName)
      {
         return PrintTicketCommon.GetCurrentValueStringFeature(GetPrintTicketAsXmlXElement(), sPrintTicketFeatureName, _eForUseWithAppAndDriverType);
      }
      
      //---------------------------------------------
      public string GetCurrentValueJobSimpleSecurePrintPassword()
      {
         return PrintTicketCommon.GetCurrentValueJobSimpleSecurePrintPassword(GetPrintTicketAsXmlXElement());
      }
   }
}
