/*
 * Reads and edits Print Schema XML with LINQ to XML: PrintCapabilities arrive as an XDocument, and
 * the PrintTicket arrives as an XElement that is changed in place. The static table
 * _featureSuperset maps each abstract feature enum to a feature name, a namespace, the element
 * that declares it in the capabilities (Feature or ParameterDef), the element that holds its
 * current value in the ticket (Feature or ParameterInit), and a syntax. Most public methods first
 * resolve a name into one of these descriptions. They then match elements whose name attribute
 * equals "prefix:FeatureName", taking the prefix from the namespace declarations of the document
 * being searched. Option elements in the capabilities are parsed into OptionValueCapability
 * records, and SetCurrentValueOptionFeature uses those records to validate an option before
 * SetCurrentValueAsString writes it. Many lookups catch exceptions and return null or an empty
 * string instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Microsoft.Samples.Printing.PrinterExtension.Types;
using Obrefen.Printers.Extensions.Common.Utility;
using BrabeVik.PrintHelper;
namespace Obrefen.Printers.Extensions.Common.Utility
{
    /// <summary>
    /// This common class seems to contain code removed from tools that are WinRT or WinForms only.
    /// </summary>
    internal static class PrintTicketCommon
    {
        ///// <summary>
        ///// Return a list of all possible PrintFeature strings to use with XPS direct printing.
        ///// </summary>
        ///// <returns></returns>
        public static IList<string> GetWellKnownPrintTicketFeatureNames()
        {
            // A new list is built on every call, in table order, so a caller can change it without
            // touching _featureSuperset; each of the 24 table entries has its own feature name, so
            // the list holds no duplicates.
            IList<string> featureNamesList = new List<string>();
            foreach (var featureDescription in _featureSuperset)
            {
                featureNamesList.Add(featureDescription.FeatureName);
            }

            return featureNamesList;
        }

        ///// <summary>
        ///// Translate a feature enum value into a PrintFeature string name (to use with XPS direct printing).
        ///// </summary>
        ///// <param name="feature"></param>
        ///// <returns>Empty string if not found. Need to handle null printFeatureName!</returns>
        public static string GetPrintTicketFeatureName(AbstractPrintTicketFeature eFeature)
        {
            // The lookup uses the PSA type, so the desktop-only PageBorderless adjustment never
            // applies here. For enums that have two table entries, the first entry wins:
            // E_PT_InputBin yields "PageInputBin" and E_PT_NUp yields
            // "JobNUpAllDocumentsContiguously".
            var featureDescription = GetFeatureDescriptionForFeatureEnum(eFeature, AbstractPrintTicketForUseWithAppAndDriverType.E_PT_NOT_FOR_USE_WITH_PSA);
            if (featureDescription != null)
                return featureDescription.FeatureName;
            // An enum that matches no table entry yields the empty string, not null.
            return "";
        }

        /// <summary>
        /// Returns true when the capabilities contain at least one Feature or ParameterDef element
        /// (chosen by the description's CapabilityNodeType) whose name attribute is the prefixed
        /// feature name. The Select to the psf:Value child does not filter anything: a matching
        /// node with no Value child still counts, as a null item.
        /// </summary>
        public static bool IsSupportedBasedOnXmlCapabilityNodeQuery(XDocument printCapabilitiesAsXDocument, PrintTicketFeatureDescription featureDescription)
        {
            XNamespace nsPsf = PrintTicketFeatureDescription.GetNamespace(PrintTicketNamespace.PSF);
            XNamespace nsFeature = PrintTicketFeatureDescription.GetNamespace(featureDescription.Namespace);
            // The prefix comes from the declarations visible at the capabilities root. If the root
            // does not declare the feature namespace, GetPrefixOfNamespace gives null, and
            // concatenation turns it into an empty string, so the compared name becomes
            // ":PageMediaSize" and nothing matches.
            string sFeaturePrefix = printCapabilitiesAsXDocument.Root.GetPrefixOfNamespace(nsFeature);

            var capabilityNodeTypeString = GetCapabilityNodeTypeStringFromEnum(featureDescription.CapabilityNodeType);
            IEnumerable<XElement> result = printCapabilitiesAsXDocument.Descendants(nsPsf + capabilityNodeTypeString)
                .Where(paramDef => (string)paramDef.Attribute("name") == sFeaturePrefix + ":" + featureDescription.FeatureName)
                .Select(paramDef => paramDef.Element(nsPsf + "Value"));
            bool fReturn = false;
            // A LINQ query is never null, so only Count() matters here; Count() evaluates the
            // whole query over all descendants.
            if (result != null && result.Count() > 0)
                fReturn = true;

            return fReturn;
        }


        ///// <summary>
        ///// Returns whether the feature is supported. A passcode feature whose "On" option is
        ///// constrained by the device is reported as not supported.
        ///// </summary>
        ///// <param name="printCapabilitiesAsXDocument"></param>
        ///// <param name="featureDescription"></param>
        ///// <param name="jobPasscodeCapabilities"></param>
        ///// <returns></returns>
        public static bool IsSupportedPasscodeFeature(XDocument printCapabilitiesAsXDocument, PrintTicketFeatureDescription featureDescription, IList<OptionValueCapability>  jobPasscodeCapabilities)
        {
            // Passcode support needs both steps: the capabilities must declare the feature, and
            // the device must not lock its "On" option.
            bool fReturn = IsSupportedBasedOnXmlCapabilityNodeQuery(printCapabilitiesAsXDocument, featureDescription);

            // Features other than E_PT_Passcode return the plain node-query result unchanged.
            if (fReturn == true && featureDescription.AbstractFeature == AbstractPrintTicketFeature.E_PT_Passcode)
            {
            
                // A null capability list is treated as having no constraints, so the feature stays
                // supported.
                if (jobPasscodeCapabilities != null)
                {
                    foreach (OptionValueCapability oJobPasscodeCapability in jobPasscodeCapabilities)
                    {
                        // The option name comparison is exact and case-sensitive. Only a Device
                        // constraint on "On" disables the feature; Admin or PrintTicket
                        // constraints leave it supported.
                        if (oJobPasscodeCapability.sOptionName == "On" && oJobPasscodeCapability.eConstrainedSetting == PrintSchemaConstrainedSetting.Device) 
                        {
                            fReturn = false;
                            break;
                        }
                    }
                }
            }
            return fReturn;
        }

        ///// <summary>
        ///// Returns null if the printer's PrintCapabilities XML doesn't call out a DisplayName within the PrintTicketParameter of given type.
        ///// </summary>
        ///// <param name="printCapabilitiesAsXDocument"></param>
        ///// <param name="sPrintTicketFeatureName"></param>
        ///// <param name="eForUseWithAppAndDriverType"></param>
        ///// <returns></returns>
        public static string GetFeatureDisplayNameFromXml(XDocument printCapabilitiesAsXDocument, string sPrintTicketFeatureName, AbstractPrintTicketForUseWithAppAndDriverType eForUseWithAppAndDriverType)
        {
            // Returns null at once for a name that is not in _featureSuperset, before the XML is
            // touched.
            PrintTicketFeatureDescription featureDescription = PrintTicketCommon.GetFeatureDescriptionForFeatureName(sPrintTicketFeatureName, eForUseWithAppAndDriverType);
            if (featureDescription == null)
                return null;

            XNamespace nsPsf = PrintTicketFeatureDescription.GetNamespace(PrintTicketNamespace.PSF);
            XNamespace nsFeature = PrintTicketFeatureDescription.GetNamespace(featureDescription.Namespace);
            // The prefix is resolved against the capabilities root, not the ticket, because the
            // names being compared are written inside the capabilities document.
            string sFeaturePrefix = printCapabilitiesAsXDocument.Root.GetPrefixOfNamespace(nsFeature);

            var capabilityNodeTypeString = GetCapabilityNodeTypeStringFromEnum(featureDescription.CapabilityNodeType);
            // This query reads Attribute("name").Value directly, so every matched Feature or
            // ParameterDef must carry a name attribute; a node without one throws while Count()
            // walks the query.
            var capabilityElements = printCapabilitiesAsXDocument.Descendants(nsPsf + capabilityNodeTypeString)
                .Where(a => a.Attribute("name").Value == sFeaturePrefix + ":" + featureDescription.FeatureName);
            if (capabilityElements != null && capabilityElements.Count() > 0)
            {
                // Only the first matching capability node is examined. Its direct psf:Property
                // children are compared against the literal text "psk:DisplayName", not against a
                // prefix resolved from a namespace.
                var displayNameProperties = capabilityElements.First().Elements(nsPsf + "Property")
                    .Where(a => a.Attribute("name").Value == "psk:DisplayName");
                if (displayNameProperties != null && displayNameProperties.Count() > 0)
                {
                    var displayNameProperty = displayNameProperties.First();
                    // The text returned is the content of the Property's psf:Value child, for
                    // example "Output Bin" for a node holding <psf:Value>Output Bin</psf:Value>.
                    string sFeatureDescription = displayNameProperty.Element(nsPsf + "Value").Value;
                    return sFeatureDescription;
                }
            }
            return null;
        }


        ///// <summary>
        ///// Returns the minimum and maximum length of the JobPasscodeString feature as declared in the PrintCapabilities.
        ///// </summary>
        ///// <param name="printCapabilitiesAsXDocument"></param>
        ///// <param name="sPrintTicketFeatureName"></param>
        ///// <returns></returns>
        public static RangeCapabilityWRT GetJobPasscodeStringRangeCapability(XDocument printCapabilitiesAsXDocument, string sPrintTicketFeatureName)
        {
            // Only the name "JobPasscodeString" is handled. Any other name falls through to the
            // assertion below and gets a default-constructed range.
            if (sPrintTicketFeatureName == "JobPasscodeString")
            {
                XNamespace nsPskv11 = PrintTicketFeatureDescription.GetNamespace(PrintTicketNamespace.PSKV11);
                string sFeaturePrefix = printCapabilitiesAsXDocument.Root.GetPrefixOfNamespace(nsPskv11);
                // Only direct children of the capabilities root are scanned, so the
                // JobPasscodeString ParameterDef has to sit at the top level to be found.
                IEnumerable<XElement> printCapabilitiesXElements = printCapabilitiesAsXDocument.Root.Elements();
                foreach (var printCapabilitiesXElement in printCapabilitiesXElements)
                {
                    // The match uses the prefix that the root binds to the PSKV11 namespace, for
                    // example "pskv11:JobPasscodeString" when the root declares pskv11.
                    if ((string)printCapabilitiesXElement.Attribute("name") == sFeaturePrefix + ":" + "JobPasscodeString")
                    {
                        bool fMaxLengthFound = false;
                        bool fMinLengthFound = false;
                        int iMaxLength = 0;
                        int iMinLength = 0;
                        // The flags and lengths are reset for each matching root child, so minimum
                        // and maximum must both come from the same element.
                        foreach (XElement potentialJobPasscodeStringMinMaxChildNode in printCapabilitiesXElement.Elements())
                        {
                            // Children are recognised by their name attribute, using the literal
                            // prefix "psf". Element.Value joins all descendant text, so
                            // <psf:Property
                            // name="psf:MinLength"><psf:Value>4</psf:Value></psf:Property> parses
                            // as 4.
                            if ((string)potentialJobPasscodeStringMinMaxChildNode.Attribute("name") == "psf:MinLength")
                            {
                            	fMinLengthFound = true;
                            	// int.Parse throws on non-numeric text, and nothing in this method
                            	// catches the exception.
                            	iMinLength = int.Parse(potentialJobPasscodeStringMinMaxChildNode.Value);
                            	
                            }
                            else if ((string)potentialJobPasscodeStringMinMaxChildNode.Attribute("name") == "psf:MaxLength")
                            {
                                fMaxLengthFound = true;
                                iMaxLength = int.Parse(potentialJobPasscodeStringMinMaxChildNode.Value);
                            }

                            // The check runs after every child, so the range is returned as soon
                            // as both bounds have been seen, in either order. MinLength 4 followed
                            // by MaxLength 8 returns iMin 4 and iMax 8, and any later children are
                            // ignored.
                            if (fMinLengthFound && fMaxLengthFound)
                			{
                				RangeCapabilityWRT oJobPasscodeStringRangeCapabilityWRT = new RangeCapabilityWRT();
                				oJobPasscodeStringRangeCapabilityWRT.iMin = iMinLength;
                				oJobPasscodeStringRangeCapabilityWRT.iMax = iMaxLength;
                				return oJobPasscodeStringRangeCapabilityWRT;
                			}
                        }
                    }
                }
            }
            ObrefenDebug.Assert(false, "Attempting to get range capability for unsupported feature " + sPrintTicketFeatureName);
            // Reached when the name is wrong, the element is absent, or one of the bounds is
            // missing; the caller gets a freshly constructed RangeCapabilityWRT.
            return new RangeCapabilityWRT();
        }

        ///// <summary>
        ///// Returns the option capabilities of the given feature. Note that the returned list is null if the feature
        ///// does not exist. The contents may be an empty list of OptionValueCapability objects.
        ///// </summary>
        ///// <param name="printCapabilitiesAsXDocument"></param>
        ///// <param name="ticketRootXElement"></param>
        ///// <param name="sPrintTicketFeatureName"></param>
        ///// <returns></returns>
        public static IList<OptionValueCapability> GetCapabilitiesOptionFeatureFromXml(XDocument printCapabilitiesAsXDocument, XElement ticketRootXElement, string sPrintTicketFeatureName, AbstractPrintTicketForUseWithAppAndDriverType eForUseWithAppAndDriverType)
        {
            // An unknown feature name yields null, the same result as a feature missing from the
            // capabilities.
            PrintTicketFeatureDescription featureDescription = PrintTicketCommon.GetFeatureDescriptionForFeatureName(sPrintTicketFeatureName, eForUseWithAppAndDriverType);
            if (featureDescription == null)
                return null;

            // FindOptionCapabilityElementsForFeature only accepts option-syntax features and
            // returns null for the others.
            IEnumerable<XElement> foundOptionElements = FindOptionCapabilityElementsForFeature(printCapabilitiesAsXDocument, featureDescription);
            // When no Option elements are found the result is null, so this path never hands back
            // an empty list; otherwise the list gets one entry per Option element found.
            if (foundOptionElements == null || foundOptionElements.Count() == 0)
                   return null;

            List<OptionValueCapability> rootValuesOfAFeature = new List<OptionValueCapability>();
            foreach (var foundOptionElement in foundOptionElements)
            {
                // same as the code that exists for media size
                var parsedOptionInformation = ParseCapabilityInformationForAnOption(ticketRootXElement, featureDescription, foundOptionElement, eForUseWithAppAndDriverType);

                if (foundOptionElement != null)
                {
                    // Tuple mapping: Item1 is the unprefixed option name, Item2 the display name
                    // (or the name when there is no single DisplayName), Item3 the namespace enum,
                    // Item4 the namespace URI, and Item5 the constraint. The width and height in
                    // Item6 and Item7 are dropped for plain options.
                    rootValuesOfAFeature.Add(
                        new OptionValueCapability() 
                        {
                            sOptionName = parsedOptionInformation.Item1,
                            sOptionDisplayName = parsedOptionInformation.Item2,
                            xmlNamespace = parsedOptionInformation.Item3,
                            sXmlNamespaceUri = parsedOptionInformation.Item4,
                            eConstrainedSetting = parsedOptionInformation.Item5,
                        }
                    );
                }
            }
            return rootValuesOfAFeature;
        }

        /// <summary>
        /// Follows the same path as GetCapabilitiesOptionFeatureFromXml, but also keeps each
        /// option's width and height in microns (tuple Items 6 and 7); both stay 0 when an option
        /// declares neither.
        /// </summary>
        public static IList<MediaSizeOptionValueCapability> GetCapabilitiesMediaSizeFeatureFromXml(XDocument printCapabilitiesAsXDocument, XElement ticketRootXElement, string sPrintTicketFeatureName, AbstractPrintTicketForUseWithAppAndDriverType eForUseWithAppAndDriverType)
        {
            PrintTicketFeatureDescription featureDescription = PrintTicketCommon.GetFeatureDescriptionForFeatureName(sPrintTicketFeatureName, eForUseWithAppAndDriverType);
            if (featureDescription == null)
                return null;

            IEnumerable<XElement> foundOptionElements = FindOptionCapabilityElementsForFeature(printCapabilitiesAsXDocument, featureDescription);
            if (foundOptionElements == null || foundOptionElements.Count() == 0)
                   return null;

            List<MediaSizeOptionValueCapability> rootValuesOfAFeature = new List<MediaSizeOptionValueCapability>();
            foreach (var foundOptionElement in foundOptionElements)
            {
                // For CustomMediaSize the dimensions come from the ticket's custom width and
                // height ParameterInits, so a ticket without them yields 0 by 0.
                var parsedOptionInformation = ParseCapabilityInformationForAnOption(ticketRootXElement, featureDescription, foundOptionElement, eForUseWithAppAndDriverType);

                if (foundOptionElement != null)
                {
                    rootValuesOfAFeature.Add(
                        new MediaSizeOptionValueCapability() 
                        {
                            sOptionName = parsedOptionInformation.Item1,
                            sOptionDisplayName = parsedOptionInformation.Item2,
                            xmlNamespace = parsedOptionInformation.Item3,
                            sXmlNamespaceUri = parsedOptionInformation.Item4,
                            eConstrainedSetting = parsedOptionInformation.Item5,
                            uiWidthInMicrons = parsedOptionInformation.Item6,
                            uiHeightInMicrons = parsedOptionInformation.Item7,
                        }
                    );
                }
            }
            return rootValuesOfAFeature;
        }

        ///// <summary>
        ///// For features that have a string current value (such as password features).
        ///// </summary>
        ///// <returns></returns>
        public static string GetCurrentValueStringFeature(XElement ticketRootXElement, string sPrintTicketFeatureName, AbstractPrintTicketForUseWithAppAndDriverType eForUseWithAppAndDriverType)
        {
            // An unknown name returns the empty string, so callers cannot tell it apart from an
            // unset value.
            PrintTicketFeatureDescription featureDescription = PrintTicketCommon.GetFeatureDescriptionForFeatureName(sPrintTicketFeatureName, eForUseWithAppAndDriverType);
            if (featureDescription == null)
                return "";

            // JobPasscodeString is the only name accepted; any other known name triggers the debug
            // assertion and returns the empty string.
            if (sPrintTicketFeatureName != "JobPasscodeString")    
            {
                ObrefenDebug.Assert(false, "Attempting to get value for unsupported feature " + sPrintTicketFeatureName);
                return "";
            }

            // JobPasscodeString is a ParameterInit feature, so this returns the text of its
            // psf:Value child.
            string sReturnValue = GetCurrentValueAsString(ticketRootXElement, featureDescription.FeatureName, featureDescription.Namespace, featureDescription.CurrentValueNodeType);
            
        	return sReturnValue;
        }

        ///// <summary>
        ///// Checks whether the PrintCapabilities declare simple secure print.
        ///// </summary>
        ///// <param name="printCapabilitiesAsXmlDocument"></param>
        ///// <returns></returns>
        public static bool IsSecurePrintSupported(XDocument printCapabilitiesAsXmlDocument)
        {
            // A null document only raises a debug assertion and reports false, so missing
            // capabilities look the same as unsupported secure print.
            if (printCapabilitiesAsXmlDocument != null)
            {
                XNamespace nsPsf = PrintTicketFeatureDescription.GetNamespace(PrintTicketNamespace.PSF);
                XNamespace nsNs000x = PrintTicketFeatureDescription.GetNamespace(PrintTicketNamespace.NS000x);

                // The prefix the capabilities root uses for the private namespace is looked up
                // first, so "<prefix>:JobSimpleSecurePrint" matches whichever prefix that document
                // chose.
                string privateNamespacePrefix = printCapabilitiesAsXmlDocument.Root.GetPrefixOfNamespace(nsNs000x);
                IEnumerable<XElement> result = printCapabilitiesAsXmlDocument.Descendants(nsPsf + "ParameterDef")
                    .Where(paramDef => (string)paramDef.Attribute("name") == privateNamespacePrefix+":JobSimpleSecurePrint")
                    .Select(paramDef => paramDef.Element(nsPsf + "Value"));
                // Any matching ParameterDef counts, wherever it sits in the document and whether
                // or not it has a Value child.
                return result.Count() > 0;
            }
            else
            {
                ObrefenDebug.Assert(printCapabilitiesAsXmlDocument != null, "PrintCapabilitesXml unexpectedly null. Capabilites queries will be wrong.");
            }
        	return false;
        }

        ///// <summary>
        ///// Common decoding functionality. Note that this is public because of 
        ///// the ScanFaxAddress settings (used to share the same code).
        ///// </summary>
        ///// <param name="ticketRootXElement"></param>
        ///// <param name="sFeatureName"></param>
        ///// <param name="eFeatureNamespace"></param>
        ///// <param name="eNodeType"></param>
        ///// <returns></returns>
        public static string GetCurrentValueAsString(XElement ticketRootXElement, string sFeatureName, PrintTicketNamespace eFeatureNamespace, AbstractPrintTicketCurrentValueNodeType eNodeType)
        {
            try
            {
                // The returned query is lazy, so Count() and First() below each walk the ticket
                // again, and errors raised during that walk land in this method's catch.
                IEnumerable<XElement> result = GetFeatureCurrentValueElements(ticketRootXElement, sFeatureName, eFeatureNamespace, eNodeType);

                if (result != null && result.Count() != 0)
                {
                    // A ParameterInit holds its value as text. A ParameterInit whose Value child
                    // is missing appears as a null item, and First().Value then throws and ends in
                    // the empty-string return.
                    if (eNodeType == AbstractPrintTicketCurrentValueNodeType.E_PT_ParameterInit)
                    {
                        // The current value is stored in the Value XElement.
                        return result.First().Value;
                    }
                    else
                    {
                        // For Feature nodes the items are psf:Option elements, and the value is
                        // their unqualified name attribute. Attributes() is taken across every
                        // matched Option, and the first name found is used.
                        var resultString = result.Attributes().Where(anAttribute => anAttribute.Name.ToString() == "name").Select(anAttribute => anAttribute.Value);
                        if (resultString == null || resultString.Count() == 0)
                            return "";

                        var resultPrefixAndValue = resultString.First();

                        string sPrefix = "";
                        string sValue = "";
                        // "psk:TwoSidedLongEdge" splits into prefix "psk" and value
                        // "TwoSidedLongEdge"; an unprefixed name comes back whole, and a name with
                        // two or more colons asserts and yields the empty string.
                        SplitNameIntoNamespaceStringAndValue(resultPrefixAndValue, ref sPrefix, ref sValue);
                        
                        return sValue;
                    }
                }
                else
                {
                    // Case where the ticket does not have a value for this feature. 
                    // The device has default behaviours so this case is handled silently
                    return "";
                }
            }
            catch (Exception exception)
            {
                // Any exception is swallowed here, and the method returns the empty string below.
                string message = exception.Message;
            }
     
            return "";
        }

        /// <summary>
        /// Reads the page count of an N-up option, which sits one level deeper than an ordinary
        /// value: inside the Option, its first child (a ScoredProperty) holds a Value.
        /// </summary>
        public static string GetCurrentValueNupAsString(XElement ticketRootXElement, string sFeatureName, PrintTicketNamespace eFeatureNamespace, AbstractPrintTicketCurrentValueNodeType eNodeType)
        {
            try
            {
                IEnumerable<XElement> result = GetFeatureCurrentValueElements(ticketRootXElement, sFeatureName, eFeatureNamespace, eNodeType);
                if (result != null && result.Count() != 0)
                {
                    // FirstNode must be an element; if it is text or a comment, the cast yields
                    // null, the access throws, and the catch returns the empty string. For
                    // <psf:Option><psf:ScoredProperty
                    // name="psk:PagesPerSheet"><psf:Value>2</psf:Value></psf:ScoredProperty></psf:Option>
                    // the result is "2".
                    return (result.First().FirstNode as XElement).Value;
                }
            }
            catch (Exception exception)
            {
                string message = exception.Message;
            }

            return "";
        }

        /// <summary>
        /// Returns the value-holding child (Option or Value) of each Feature or ParameterInit in
        /// the ticket whose name is "prefix:sFeatureName". The query is returned unevaluated, so
        /// exceptions raised while it is enumerated reach the caller rather than this catch.
        /// </summary>
        public static IEnumerable<XElement> GetFeatureCurrentValueElements(XElement ticketRootXElement, string sFeatureName, PrintTicketNamespace eFeatureNamespace, AbstractPrintTicketCurrentValueNodeType eNodeType)
        {
        	string sFeaturePrefix = "";
            XNamespace nsPsf;
            string sValueNodeName;
        	
            try
            {
                // A null ticket yields null, and every caller checks for null before calling
                // Count().
                if (ticketRootXElement == null)
                    return null;

                XNamespace nsFeature = PrintTicketFeatureDescription.GetNamespace(eFeatureNamespace);
                nsPsf = PrintTicketFeatureDescription.GetNamespace(PrintTicketNamespace.PSF);
                // Feature nodes keep their choice in a psf:Option child, while ParameterInit nodes
                // keep it in a psf:Value child.
                sValueNodeName = "Option";
                if (eNodeType == AbstractPrintTicketCurrentValueNodeType.E_PT_ParameterInit)
                    sValueNodeName = "Value";

                // Get the prefix of the desired namespace and
                // search for the Feature node inside of the PrintTicket
                sFeaturePrefix = ticketRootXElement.GetPrefixOfNamespace(nsFeature);
                // A matched node that lacks the expected child still produces an item, which is
                // null.
                IEnumerable<XElement> result
                    = ticketRootXElement.Descendants(nsPsf + GetCurrentValueNodeTypeStringFromEnum(eNodeType))
                        .Where(theNode => (string)theNode.Attribute("name") == sFeaturePrefix + ":" + sFeatureName)
                        .Select(theNode => theNode.Element(nsPsf + sValueNodeName));

                return result;
            }
            catch (Exception exception)
            {
                string message = exception.Message;
            }
            return null;
        }

        ///// <summary>
        ///// RemoveFeatureElement
        ///// </summary>
        ///// <param name="ticketRootXElement">XML element to base the removal on</param>
        ///// <param name="sFeatureName">Name of the feature to be removed</param>
        ///// <param name="eFeatureNamespace">Namespace of the feature</param>
        ///// <param name="eNodeType">XML Node type of the element to be removed</param>
        ///// <returns>Originally passed XML element, or null if nothing was removed</returns>
        public static XElement RemoveFeatureElement(XElement ticketRootXElement, string sFeatureName, PrintTicketNamespace eFeatureNamespace, AbstractPrintTicketCurrentValueNodeType eNodeType)
        {
        	// Returns the same root after removing the node, or null when nothing matched, when
        	// the ticket is null, or when an exception occurred.
        	string sFeaturePrefix = "";
        	
            try
            {
                if (ticketRootXElement == null)
                    return null;

                XNamespace nsFeature = PrintTicketFeatureDescription.GetNamespace(eFeatureNamespace);
                XNamespace nsPsf = PrintTicketFeatureDescription.GetNamespace(PrintTicketNamespace.PSF);

                // Get the prefix of the desired namespace and
                // search for the Feature node inside of the PrintTicket
                sFeaturePrefix = ticketRootXElement.GetPrefixOfNamespace(nsFeature);
                var result = ticketRootXElement.Descendants(nsPsf + GetCurrentValueNodeTypeStringFromEnum(eNodeType))
                	.Where(featureElement => (string)featureElement.Attribute("name") == sFeaturePrefix + ":" + sFeatureName);

                // Only the first matching element is removed; any later duplicates stay in the
                // ticket.
                if (result.Count() != 0)
                {
                    XElement resultElement = result.First();
                    resultElement.Remove();
                    return ticketRootXElement;
                }
                else
                    return null;

            }
            catch (Exception exception)
            {
                string message = exception.Message;
                return null;
            }
        }

        /// <summary>
        /// Return structure for the media size option feature that is currently chosen.
        /// </summary>
        /// <param name="ticketRootXElement"></param>
        /// <param name="sPrintTicketFeatureName"></param>
        /// <param name="eForUseWithAppAndDriverType"></param>
        /// <returns></returns>
        public static MediaSizeFeatureValue GetCurrentValueMediaSizeFeatureFromXml(XElement ticketRootXElement, string sPrintTicketFeatureName, AbstractPrintTicketForUseWithAppAndDriverType eForUseWithAppAndDriverType)
        {
            // On every failure path this method returns a new, default MediaSizeFeatureValue
            // rather than null.
            PrintTicketFeatureDescription featureDescription = 
                PrintTicketCommon.GetFeatureDescriptionForFeatureName(sPrintTicketFeatureName, eForUseWithAppAndDriverType);
            if (featureDescription == null)
                return new MediaSizeFeatureValue();

            // For PageMediaSize the items are the psf:Option children of the psf:Feature node.
            IEnumerable<XElement> result = GetFeatureCurrentValueElements(ticketRootXElement, featureDescription.FeatureName, featureDescription.Namespace, featureDescription.CurrentValueNodeType);
            if (result == null || result.Count() == 0)
                return new MediaSizeFeatureValue();

        	// The option's name attribute, such as "psk:ISOA4", becomes sValue "ISOA4" after the
        	// split below.
        	var resultString = result.Attributes().Where(anAttribute => anAttribute.Name.ToString() == "name")
        	                   .Select(anAttribute => anAttribute.Value);
        	if (resultString == null || resultString.Count() == 0)
        		return new MediaSizeFeatureValue();
        	
            var resultPrefixAndValue = resultString.First();

            string sPrefix = "";
            string sValue = "";
            SplitNameIntoNamespaceStringAndValue(resultPrefixAndValue, ref sPrefix, ref sValue);

            // Initialize the width and height values
            UInt32 uiWidth = 0;
            UInt32 uiHeight = 0;

            // A custom size stores its dimensions outside the Option, in ParameterInits named
            // PageMediaSizeMediaSizeWidth and PageMediaSizeMediaSizeHeight in the feature's
            // namespace.
            if (sValue == "CustomMediaSize")
            {
                // A missing ParameterInit comes back as "", which leaves that dimension at 0
                // below.
                string csWidth = GetCurrentValueAsString(ticketRootXElement,
                                                        "PageMediaSizeMediaSizeWidth",
                                                        featureDescription.Namespace,
                                                        AbstractPrintTicketCurrentValueNodeType.E_PT_ParameterInit);
                string csHeight = GetCurrentValueAsString(ticketRootXElement,
                                                        "PageMediaSizeMediaSizeHeight",
                                                        featureDescription.Namespace,
                                                        AbstractPrintTicketCurrentValueNodeType.E_PT_ParameterInit);

                // If the value being returned as a string is not empty it needs to be converted. Otherwise,
                // uiWidth stays 0
                if (csWidth.Length > 0) 
                    uiWidth = Convert.ToUInt32(csWidth);

                // If the value being returned as a string is not empty it needs to be converted. Otherwise,
                // uiHeight stays 0
                if (csHeight.Length > 0) 
                    uiHeight = Convert.ToUInt32(csHeight);

                // Convert.ToUInt32 throws on negative or non-numeric text, and this method does
                // not catch it. "215900" and "279400" give 215900 by 279400.
                return new MediaSizeFeatureValue() { sSelectedPrintTicketMediaSizeName = sValue, uiWidthInMicrons = uiWidth, uiHeightInMicrons = uiHeight };
            }

            // This is the next possible source of width and height.
            var widthResult_ = result.Elements().Where(anElement => anElement.Attribute("name").Value == "psk:MediaSizeWidth").Select(anElement => anElement.Value);
            if (widthResult_ != null && widthResult_.Count() != 0)
            {
                // Element.Value is the ScoredProperty's text content, that is, the text of its
                // psf:Value child.
                uiWidth = Convert.ToUInt32(widthResult_.First());

                var heightResult = result.Elements().Where(anElement => anElement.Attribute("name").Value == "psk:MediaSizeHeight").Select(anElement => anElement.Value);
                if (heightResult != null && heightResult.Count() != 0)
                {
                    uiHeight = Convert.ToUInt32(heightResult.First());
                    // A size is returned only when both width and height are present as
                    // ScoredProperties; otherwise control drops to the default value.
                    return new MediaSizeFeatureValue() { sSelectedPrintTicketMediaSizeName = sValue, uiWidthInMicrons = uiWidth, uiHeightInMicrons = uiHeight };
                }
            }
            return new MediaSizeFeatureValue();
        }

        #region SetCurrentValue methods
        /// <summary>
        /// Maps the current-value node type to the local element name used in ticket queries; an
        /// unexpected enum asserts and yields an empty name.
        /// </summary>
        private static string GetCurrentValueNodeTypeStringFromEnum(AbstractPrintTicketCurrentValueNodeType eNodeType)
        {
            switch (eNodeType)
            {
                case AbstractPrintTicketCurrentValueNodeType.E_PT_Feature:
                    return "Feature";
                case AbstractPrintTicketCurrentValueNodeType.E_PT_ParameterInit:
                    return "ParameterInit";
                default:
                    ObrefenDebug.Assert(false, "Unreachable");
                    return "";
            }
        }
        
        /// <summary>
        /// Reads the JobSimpleSecurePrint ParameterInit from the private namespace and decodes its
        /// Value text with DataEncrypter.Base64DecodeUnicodeString.
        /// </summary>
        public static string GetCurrentValueJobSimpleSecurePrintPassword(XElement printTicketAsXElement)
        {
            string csBase64EncodedPassword = GetCurrentValueAsString(printTicketAsXElement, "JobSimpleSecurePrint", PrintTicketNamespace.NS000x, AbstractPrintTicketCurrentValueNodeType.E_PT_ParameterInit);
            // A missing, empty or unreadable value gives "" without reaching the decoder.
            if (!string.IsNullOrEmpty(csBase64EncodedPassword))
            {
                string csPasswordAsString = DataEncrypter.Base64DecodeUnicodeString(csBase64EncodedPassword);
                return csPasswordAsString;
            }
            return "";
        }

        /// <summary>
        /// Returns the JobObrefenCompleteDocSettings value from the PrintTicket, with line endings normalized to "\n".
        /// 
        /// Note: that this is returned by this as-is, as one big line fo XML text.
        /// </summary>
        /// <param name="printTicketAsXmlElement"></param>
        /// <returns></returns>
        public static string GetCurrentValueBase64EncodedCompleteDocSettings(XElement printTicketAsXmlElement)
        {
            // GetCurrentValueAsString never returns null (it returns "" on every failure), so the
            // Replace call below always has a string to work on.
            string csBase64EncodedCompleteDocSettings = GetCurrentValueAsString(printTicketAsXmlElement, "JobObrefenCompleteDocSettings", PrintTicketNamespace.NS000x, AbstractPrintTicketCurrentValueNodeType.E_PT_ParameterInit);

            // Only CRLF pairs are collapsed to "\n"; a lone "\r" is left as it is.
            csBase64EncodedCompleteDocSettings = csBase64EncodedCompleteDocSettings.Replace("\r\n", "\n");

            return csBase64EncodedCompleteDocSettings;
        }

        // This returns the JobObrefenPublicDocSettings option value as a raw (collapsedText) string 
        // blob from the PrintTicket.
        public static string GetJobObrefenPublicDocSettingsXml(XElement printTicketAsXmlElement)
        {
            // Same read as the complete settings: a ParameterInit in the private namespace, its
            // Value text returned with CRLF collapsed to LF.
            string sJobObrefenPublicDocSettings = GetCurrentValueAsString(printTicketAsXmlElement, "JobObrefenPublicDocSettings", PrintTicketNamespace.NS000x, AbstractPrintTicketCurrentValueNodeType.E_PT_ParameterInit);
            sJobObrefenPublicDocSettings = sJobObrefenPublicDocSettings.Replace("\r\n", "\n");
            return sJobObrefenPublicDocSettings;
        }

        /// <summary>
        /// Updates the XML for a particular given option feature.
        /// </summary>
        /// <param name="printCapabilitiesAsXDocument">Used to look up the options of the feature and their namespaces.</param>
        /// <param name="printTicketAsXElement">PrintTicket to be operated on by this method.</param>
        /// <param name="sPrintTicketFeatureName">Official name of the PrintTicketFeature to be set.</param>
        /// <param name="sPrintTicketOptionName">Actual option value to be set for the feature. This must be a valid option per PrintCapabilities.</param>
        /// <returns>Printticket with updated feature option</returns>
        public static XElement SetCurrentValueOptionFeature(XDocument printCapabilitiesAsXDocument, XElement printTicketAsXElement, string sPrintTicketFeatureName, string sPrintTicketOptionName, bool fStripScoredPropertyPageSizeParametersOut, AbstractPrintTicketForUseWithAppAndDriverType eForUseWithAppAndDriverType, ILoggingAndAssertions _loggingUtil)
        {
        	// Null is the failure result on every early return; on success this is the same ticket
        	// instance, modified in place.
        	XElement returnElement = null;
        	
            PrintTicketFeatureDescription featureDescription = PrintTicketCommon.GetFeatureDescriptionForFeatureName(sPrintTicketFeatureName, eForUseWithAppAndDriverType);
            if (featureDescription == null)
            {
                _loggingUtil.Assert(false, "Unknown feature specified:\r\n" + sPrintTicketFeatureName);
                return returnElement;
            }

            // The capabilities are the source of valid options, and each option supplies the
            // namespace enum and URI used to build the prefixed name.
            IList<OptionValueCapability> optionsForFeature = PrintTicketCommon.GetCapabilitiesOptionFeatureFromXml(printCapabilitiesAsXDocument, printTicketAsXElement, sPrintTicketFeatureName, eForUseWithAppAndDriverType);
            PrintTicketNamespace ePrintTicketNamespaceForThisFeature = PrintTicketNamespace.Unknown;
            string sXmlNamespaceUriForThisFeature = ""; 
            bool fFoundOption = false;

            if (optionsForFeature != null)
            {
                // The first option whose name matches exactly (case-sensitive, unprefixed) is
                // used.
                foreach (OptionValueCapability optionForFeature in optionsForFeature)
                {
                    if (optionForFeature.sOptionName == sPrintTicketOptionName)
                    {
                        ePrintTicketNamespaceForThisFeature = optionForFeature.xmlNamespace;
                        sXmlNamespaceUriForThisFeature = optionForFeature.sXmlNamespaceUri;
                        fFoundOption = true;
                        break;
                    }
                }
            }
            // N-up is the exception: a value absent from the capabilities, such as "2", continues
            // with namespace Unknown and is written as given.
            if (fFoundOption == false && featureDescription.AbstractFeature != AbstractPrintTicketFeature.E_PT_NUp)
            {
                _loggingUtil.Assert(fFoundOption, "Failed to find the new value, " + sPrintTicketOptionName + ", in capabilities for " + sPrintTicketFeatureName);
                return returnElement;
            }

            string csNameWithPrefix = null;


            // If the namespace of the option is unknown, the option name is used as given. Otherwise the prefix
            // is derived from the namespace URI of the option (or from the namespace enumeration if the URI is empty).
            if (ePrintTicketNamespaceForThisFeature == PrintTicketNamespace.Unknown)
            {
                // Failed on the emumeration, best we can do is try to set the option value to whether it is given to us.
                csNameWithPrefix = sPrintTicketOptionName;   
            }
            else
            {
                // nsPreferred is only used when the capabilities gave no URI for the option.
                XNamespace nsPreferred = PrintTicketFeatureDescription.GetNamespace(ePrintTicketNamespaceForThisFeature);

                string sPrefix;
                if (sXmlNamespaceUriForThisFeature.Length > 0)
                {
                    // The prefix is the one the ticket binds to the option's URI. If the ticket
                    // does not declare that URI, the prefix is null and the name becomes ":Name".
                    sPrefix = printTicketAsXElement.GetPrefixOfNamespace(sXmlNamespaceUriForThisFeature);
                    
                    // Corner case: if PrintTicket prefix in incoming feature option pair name is not the same as 
                    // that of the PrintCapabilities, then this is called out.
                    string sPrefixCapabilities = printCapabilitiesAsXDocument.Root.GetPrefixOfNamespace(sXmlNamespaceUriForThisFeature);
                    // A mismatch is only logged, and the ticket's own prefix is still used,
                    // because the value has to resolve within the ticket's declarations.
                    if (sPrefix != sPrefixCapabilities)
                    {
                        _loggingUtil.Log1("Note that the option prefix in the PrintTicket, " + sPrefix + ", does NOT match the prefix in the PrintCabilities, "
                            + sPrefixCapabilities + ") dervied from the URI, " + sXmlNamespaceUriForThisFeature 
                            +" for option, " + sPrintTicketOptionName + " (feature " + sPrintTicketFeatureName + ")");
                    }
                }
                else
                {
                    _loggingUtil.Unreachable("The namespace enum is known, but somehow the URI is empty. Not expecting this. We'll use the enum to generate the prefix for this option (" +
                        sPrintTicketOptionName + ") for this feature (" + sPrintTicketFeatureName + "), but someone should investigate.");
                    sPrefix = printTicketAsXElement.GetPrefixOfNamespace(nsPreferred);
                }

                // For example, with the ticket binding the keywords URI to "psk" and option
                // "TwoSidedLongEdge", this yields "psk:TwoSidedLongEdge".
                csNameWithPrefix = sPrefix + ":" + sPrintTicketOptionName;
            }

            // Only option features are set here.
            switch (featureDescription.AbstractFeature)
            {
                case AbstractPrintTicketFeature.E_PT_Duplex:
                case AbstractPrintTicketFeature.E_PT_Collate:
                case AbstractPrintTicketFeature.E_PT_OutputColor:
                case AbstractPrintTicketFeature.E_PT_MediaSize:
                case AbstractPrintTicketFeature.E_PT_MediaType:
                case AbstractPrintTicketFeature.E_PT_MediaColor:
                case AbstractPrintTicketFeature.E_PT_Staple:
                case AbstractPrintTicketFeature.E_PT_Orientation:
                case AbstractPrintTicketFeature.E_PT_JobHolePunch:
                case AbstractPrintTicketFeature.E_PT_InputBin:
                case AbstractPrintTicketFeature.E_PT_JobOutputBin:
                case AbstractPrintTicketFeature.E_PT_JobIdentification:
                case AbstractPrintTicketFeature.E_PT_Fold:
                case AbstractPrintTicketFeature.E_PT_PageBorderless:
                case AbstractPrintTicketFeature.E_PT_NUp:
                case AbstractPrintTicketFeature.E_PT_Resolution:
                case AbstractPrintTicketFeature.E_PT_Passcode:
                    // No CDATA is requested. The strip flag only matters for PageMediaSize, where
                    // true removes the old ScoredProperty dimensions from the chosen Option.
                    returnElement = SetCurrentValueAsString(printCapabilitiesAsXDocument, printTicketAsXElement, sPrintTicketFeatureName, featureDescription.Namespace,
                                                    featureDescription.CurrentValueNodeType, csNameWithPrefix, false, fStripScoredPropertyPageSizeParametersOut);
                    break;
                default:
                    _loggingUtil.Assert(false, "Unexpected feature specified:\r\n" + sPrintTicketFeatureName);
                    return returnElement;  
            }
            return returnElement;
        }

        /// <summary>
        /// Set the MediaSize media feature (whether it be custom or builtin to the printer) with
        /// custom width and custom height values
        /// </summary>
        /// <param name="printCapabilitiesAsXDocument"></param>
        /// <param name="printTicketAsXElement"></param>
        /// <param name="sPrintTicketFeatureName"></param>
        /// <param name="iWidthInMicrons"></param>
        /// <param name="iHeightInMicrons"></param>
        /// <param name="eForUseWithAppAndDriverType"></param>
        /// <returns>The updated printTicketAsXElement, or null if the option could not be set.</returns>
        public static XElement SetCurrentValueMediaSizeFeature(XDocument printCapabilitiesAsXDocument, XElement printTicketAsXElement, string sPrintTicketFeatureName, string sPrintTicketOptionName, int iWidthInMicrons, int iHeightInMicrons, bool fStripScoredPropertyPageSizeParametersOut, AbstractPrintTicketForUseWithAppAndDriverType eForUseWithAppAndDriverType)
        {
            // Stripping is forced on, so the old size's ScoredProperties are removed before any
            // new dimensions are attached below.
            var retVal = SetCurrentValueOptionFeature(printCapabilitiesAsXDocument, printTicketAsXElement, sPrintTicketFeatureName, sPrintTicketOptionName, 
                true, eForUseWithAppAndDriverType, new DefaultLogger("")); // You will note that we strip out PageSize when we set that feature...
            // If this is a custom media size then we will have addtional PryntTicketParameters that we need to set, the width and the height
            if (retVal != null)
            {
                // Dimensions are added only when both are nonzero; otherwise the ticket keeps just
                // the option name.
                if (iWidthInMicrons != 0 && iHeightInMicrons != 0)
                {
                    // This lookup already succeeded inside SetCurrentValueOptionFeature, since
                    // retVal would otherwise be null.
                    PrintTicketFeatureDescription featureDescription = 
                        PrintTicketCommon.GetFeatureDescriptionForFeatureName(sPrintTicketFeatureName, eForUseWithAppAndDriverType);
                    // retVal is the ticket itself, so the query finds the psf:Option that was just
                    // written or updated.
                    IEnumerable<XElement> result = GetFeatureCurrentValueElements(retVal, featureDescription.FeatureName, featureDescription.Namespace, featureDescription.CurrentValueNodeType);
                    if (result != null && result.Count() != 0)
                    {
                        XNamespace nsXsi = PrintTicketFeatureDescription.GetNamespace(PrintTicketNamespace.XSI);
                        XNamespace nsPsf = PrintTicketFeatureDescription.GetNamespace(PrintTicketNamespace.PSF);
                        // One attribute object is added to two Value elements; LINQ to XML clones
                        // an attribute that already has a parent, so each Value gets its own copy.
                        XAttribute xAttrTypeInteger = new XAttribute(nsXsi + "type", "xsd:integer");

                        // Create the overal Value node
                        XElement tempValue = new XElement(nsPsf + "Value", iWidthInMicrons.ToString());
                        tempValue.Add(xAttrTypeInteger);
                        // This is the widget per the Property in PrintCapabilities.xml for this option value
                        XElement tempScoredProperty = new XElement(nsPsf + "ScoredProperty", tempValue);
                        // The literal "psk:MediaSizeWidth" and "psk:MediaSizeHeight" names are the
                        // ones GetCurrentValueMediaSizeFeatureFromXml searches for when it reads a
                        // size back.
                        XAttribute xAttrName = new XAttribute("name", "psk:MediaSizeWidth");
                        tempScoredProperty.Add(xAttrName);

                        // Create the overall Value node
                        XElement tempValue1 = new XElement(nsPsf + "Value", iHeightInMicrons.ToString());
                        tempValue1.Add(xAttrTypeInteger);
                        XElement tempScoredProperty1 = new XElement(nsPsf + "ScoredProperty", tempValue1);
                        XAttribute xAttrNameHeight = new XAttribute("name", "psk:MediaSizeHeight");
                        tempScoredProperty1.Add(xAttrNameHeight);


                        // Both ScoredProperties go into the first Option. For example, 100000 by
                        // 150000 produces <psf:ScoredProperty name="psk:MediaSizeWidth"><psf:Value
                        // xsi:type="xsd:integer">100000</psf:Value></psf:ScoredProperty> and a
                        // matching height element.
                        XElement tempElement = result.First();
                        tempElement.Add(tempScoredProperty);
                        tempElement.Add(tempScoredProperty1);
                    }
                }
            }

            return retVal;
        }

        public static XElement SetJobObrefenPublicDocSettingsXml(XDocument printCapabilitiesAsXDocument, XElement printTicketAsXElement, string sUpdatedJobObrefenPublicDocSettingsXml)
        {
            // CDATA is requested, so a newly created Value keeps the XML blob as literal text; an
            // existing Value is overwritten through its Value setter, which stores plain text
            // instead.
            return SetCurrentValueAsString(printCapabilitiesAsXDocument, printTicketAsXElement, "JobObrefenPublicDocSettings", PrintTicketNamespace.NS000x, AbstractPrintTicketCurrentValueNodeType.E_PT_ParameterInit, sUpdatedJobObrefenPublicDocSettingsXml, true, true);
        }

        public static XElement SetCurrentValueStringFeature(XDocument printCapabilitiesAsXDocument, XElement printTicketAsXElement, string sPrintTicketFeatureName, string csNewValue, AbstractPrintTicketForUseWithAppAndDriverType eForUseWithAppAndDriverType)
        {
            // An unknown name returns null without touching the ticket.
            PrintTicketFeatureDescription featureDescription = PrintTicketCommon.GetFeatureDescriptionForFeatureName(sPrintTicketFeatureName, eForUseWithAppAndDriverType);
            if (featureDescription == null)
                return null;

            // This method is still in use for Voyager
            if (sPrintTicketFeatureName != "JobPasscodeString")
            {
                ObrefenDebug.Assert(false, "Attempting to set value for unsupported feature " + sPrintTicketFeatureName);
                return null;
            }

            // JobPasscodeString is a ParameterInit, so the text of its psf:Value child is
            // replaced, or a new ParameterInit typed xsd:string is appended.
            return SetCurrentValueAsString(printCapabilitiesAsXDocument, printTicketAsXElement, featureDescription.FeatureName, featureDescription.Namespace, featureDescription.CurrentValueNodeType, csNewValue, false, true);
        }

        public static XElement SetCurrentValueBase64EncodedCompleteDocSettings(XDocument printCapabilitiesAsXDocument, XElement printTicketAsXElement, string sNewBase64EncodedCompleteDocSettings)
        {
            // The base64 text is written without CDATA; the strip flag has no effect because the
            // feature is not PageMediaSize.
            return SetCurrentValueAsString(printCapabilitiesAsXDocument, printTicketAsXElement, "JobObrefenCompleteDocSettings", PrintTicketNamespace.NS000x, AbstractPrintTicketCurrentValueNodeType.E_PT_ParameterInit, sNewBase64EncodedCompleteDocSettings, false, true);
        }

        /// <summary>
        /// Unlike RemoveFeatureElement, this returns the ticket even when there is nothing to
        /// remove; null means a null ticket or an exception.
        /// </summary>
        public static XElement RemoveSecurePrintFeature(XDocument printCapabilitiesAsXDocument, XElement printTicketAsXElement)
        {
            XNamespace nsPsf;
            
            try
            {
                XElement ticketRootXElement = printTicketAsXElement;
                if (ticketRootXElement == null)
                    return null;

                nsPsf = PrintTicketFeatureDescription.GetNamespace(PrintTicketNamespace.PSF);

                // Get the prefix of the private namespace and
                // search for the secure print node inside of the PrintTicket
                XNamespace privateNamespace = PrintTicketFeatureDescription.GetNamespace(PrintTicketNamespace.NS000x);
                // The prefix the ticket binds to the private namespace builds the
                // "<prefix>:JobSimpleSecurePrint" name being matched.
                string privateNamespacePrefix = ticketRootXElement.GetPrefixOfNamespace(privateNamespace);
                var result_ = ticketRootXElement.Descendants(nsPsf + "ParameterInit")
                    .Where(paramInit => (string)paramInit.Attribute("name") == privateNamespacePrefix + ":JobSimpleSecurePrint");

                // Only the first matching ParameterInit is removed.
                if (result_.Count() != 0)
                {
                    XElement resultElement = result_.First();
                    resultElement.Remove();
                }

                return ticketRootXElement;
            }
            catch (Exception exception)
            {
                string message = exception.Message;
                return null;
            }
        }
        #endregion // SetCurrentValue methods


        ///// <summary>
        ///// For the desktop app and driver, the PageBorderless feature description is moved into the
        ///// public keywords (PSK) namespace.
        ///// </summary>
        ///// <param name="featureDescription"></param>
        ///// <param name="eForUseWithAppAndDriverType"></param>
        ///// <returns></returns>
        private static PrintTicketFeatureDescription GetPrintTicketFeatureDescriptionAdjustedForAppAndDriver(PrintTicketFeatureDescription featureDescription, AbstractPrintTicketForUseWithAppAndDriverType eForUseWithAppAndDriverType)
        {

            // For the desktop app and driver, PageBorderless is returned as a new description in
            // the PSK namespace, built from the table entry, so the shared table entry itself is
            // not changed.
            if (eForUseWithAppAndDriverType == AbstractPrintTicketForUseWithAppAndDriverType.E_PT_DESKTOP_APP_AND_DRIVER 
                && featureDescription.AbstractFeature == AbstractPrintTicketFeature.E_PT_PageBorderless)
            {
                return new PrintTicketFeatureDescription(featureDescription, PrintTicketNamespace.PSK);
            }
            else
            {
                // Every other combination returns the table's own instance.
                return featureDescription;
            }
        }

        /// <summary>
        /// Linear scan with an exact, case-sensitive name match. Each name occurs once in the
        /// table, so at most one entry matches.
        /// </summary>
        public static PrintTicketFeatureDescription GetFeatureDescriptionForFeatureName(string sFeature, AbstractPrintTicketForUseWithAppAndDriverType eForUseWithAppAndDriverType)
        {
            foreach (var featureDescription in _featureSuperset)
            {
                if (featureDescription.FeatureName == sFeature)
                    return GetPrintTicketFeatureDescriptionAdjustedForAppAndDriver(featureDescription, eForUseWithAppAndDriverType);
            }
            return null;
        }

        /// <summary>
        /// Matches on the enum, and the first entry wins, which matters for E_PT_InputBin and
        /// E_PT_NUp, each of which has two entries.
        /// </summary>
        public static PrintTicketFeatureDescription GetFeatureDescriptionForFeatureEnum(AbstractPrintTicketFeature eFeature, AbstractPrintTicketForUseWithAppAndDriverType eForUseWithAppAndDriverType)
        {
            foreach (var featureDescription in _featureSuperset)
            {
                if (featureDescription.AbstractFeature == eFeature)
                    return GetPrintTicketFeatureDescriptionAdjustedForAppAndDriver(featureDescription, eForUseWithAppAndDriverType);
            }
            return null;
        }

        /// <summary>
        /// Common code for all SetCurrentValue*Feature methods. 
        /// </summary>
        /// <param name="printCapabilitiesAsXmlDocument"></param>
        /// <param name="printTicketAsXElement"></param>
        /// <param name="sFeatureName"></param>
        /// <param name="eFeatureNamespace"></param>
        /// <param name="eNodeType"></param>
        /// <param name="sNewValue"></param>
        /// <param name="fCDataForXmlValueIsNeeded"></param>
        /// <returns>Returns given XML (rather than working on a copy) with feature updated, or null if an error occurred, or if we couldn't determine whether it needed updating.</returns>
        public static XElement SetCurrentValueAsString(XDocument printCapabilitiesAsXmlDocument, XElement printTicketAsXElement, string sFeatureName, PrintTicketNamespace eFeatureNamespace, AbstractPrintTicketCurrentValueNodeType eNodeType, string sNewValue, bool fCDataForXmlValueIsNeeded, bool fStripScoredPropertyPageSizeParametersOut)
        {
        	// This writer is shared by every setter. It finds the feature node by its prefixed
        	// name, updates the value in place or appends a new node, and returns the same root,
        	// or null when the ticket is null, the namespace is undeclared, or an exception
        	// occurs.
        	XNamespace nsPsf;
            string sFeaturePrefix;
            
            try
            {
                XElement ticketRootXElement = printTicketAsXElement;
                if (ticketRootXElement == null)     
                    return null;

                nsPsf = PrintTicketFeatureDescription.GetNamespace (PrintTicketNamespace.PSF);
                XNamespace nsFeature = PrintTicketFeatureDescription.GetNamespace(eFeatureNamespace);

                // Get the prefix of the desired namespace and
                // search for the Feature node inside of the PrintTicket
                // Note that this should get the prefix for Feature, not ParameterInit.
                sFeaturePrefix = printTicketAsXElement.GetPrefixOfNamespace(nsFeature);
                // The log line is written before the null check, so a missing prefix shows up in
                // the log as an empty value.
                Logging.Log1("Assiging PrintTicket prefix of " + sFeaturePrefix + " for " + sFeatureName);

                // Without a prefix no node is created, since the name attribute would be
                // ":Feature" and could not resolve.
                if (sFeaturePrefix == null)
                    return null;

                // N-up features keep their page count in Option/ScoredProperty/Value, so only the
                // innermost Value's text is replaced: FirstNode twice reaches the ScoredProperty
                // and then the Value.
                if (sFeatureName == "JobNUpAllDocumentsContiguously" || sFeatureName == "DocumentNUp")
                {
                    var result = ticketRootXElement.Descendants(nsPsf + GetCurrentValueNodeTypeStringFromEnum(eNodeType))
                        .Where(theNode => (string)theNode.Attribute("name") == sFeaturePrefix + ":" + sFeatureName)
                        .Select(theNode => theNode.Element(nsPsf + "Option"));

                    if (result != null && result.Count() != 0)
                    {
                        ((result.First().FirstNode as XElement).FirstNode as XElement).Value = sNewValue;
                    }
                    else
                    {
                        // Create the overall Value node
                        XElement tempValue = new XElement(nsPsf + "Value", sNewValue);
                        XNamespace nsXsi = PrintTicketFeatureDescription.GetNamespace(PrintTicketNamespace.XSI);
                        XAttribute xAttrTypeInteger = new XAttribute(nsXsi + "type", "xsd:integer");
                        tempValue.Add(xAttrTypeInteger);

                        XElement tempScoredProperty = new XElement(nsPsf + "ScoredProperty", tempValue);
                        XNamespace pskPrefix = PrintTicketFeatureDescription.GetNamespace(PrintTicketNamespace.PSK);
                        // The PagesPerSheet prefix is the ticket's prefix for the keywords
                        // namespace, looked up separately from the feature's prefix.
                        XAttribute xAttrNamePagesPerSheet = new XAttribute("name",  ticketRootXElement.GetPrefixOfNamespace(pskPrefix)  + ":PagesPerSheet");
                        tempScoredProperty.Add(xAttrNamePagesPerSheet);

                        XElement tempElement = new XElement( nsPsf + "Option", tempScoredProperty);

                        XAttribute xAttrNameOption = new XAttribute("name", ticketRootXElement.GetPrefixOfNamespace(nsPsf) + ":" + "Option");
                        tempElement.Add(xAttrNameOption);

                        XElement paramInitElement = new XElement(nsPsf + GetCurrentValueNodeTypeStringFromEnum(eNodeType), tempElement);
                        XAttribute xAttrNameFeature = new XAttribute("name", sFeaturePrefix + ":" + sFeatureName);
                        paramInitElement.Add(xAttrNameFeature);


                        // New nodes are appended as the last child of the ticket root.
                        ticketRootXElement.Add(paramInitElement);
                    }

                }
                else // This is the general case of changing an option
                {
                    // In the general case the value sits in an Option child for Feature nodes, and
                    // in a Value child for ParameterInit nodes.
                    string sValueNodeName = "Option";
                    if (eNodeType == AbstractPrintTicketCurrentValueNodeType.E_PT_ParameterInit)
                        sValueNodeName = "Value";

                    var result = ticketRootXElement.Descendants(nsPsf + GetCurrentValueNodeTypeStringFromEnum(eNodeType))
                        .Where(theNode => (string)theNode.Attribute("name") == sFeaturePrefix + ":" + sFeatureName)
                        .Select(theNode => theNode.Element(nsPsf + sValueNodeName));

                    if (result != null && result.Count() != 0)
                    {
                        if (eNodeType == AbstractPrintTicketCurrentValueNodeType.E_PT_ParameterInit)
                        {
                            // Setting Value replaces all of the Value element's children with a
                            // single text node.
                            result.First().Value = sNewValue;
                        }
                        else
                        {
                            // For Feature nodes the option is chosen through the Option's name
                            // attribute, so sNewValue is expected to carry its prefix, such as
                            // "psk:ISOA4". Only the first Option's attribute is changed.
                            var resultFirst = result.Attributes().Where(anAttribute => anAttribute.Name.ToString() == "name");
                            if (resultFirst!= null && resultFirst.Count() != 0)
                            {
                                // Replace the my value
                                resultFirst.First().Value = sNewValue;
                            }

                            // When PageMediaSize changes, every child element of the matched
                            // Options is removed, so ScoredProperty dimensions of the previous
                            // size do not remain under the new name.
                            if (sFeatureName == "PageMediaSize" && fStripScoredPropertyPageSizeParametersOut == true)
                            {
                                var needsDeleting = result.Elements();
                                if (needsDeleting != null && needsDeleting.Count() != 0)
                                {
                                    // The Remove extension on a sequence of elements detaches each
                                    // of them from its parent.
                                    needsDeleting.Remove();
                                }
                            }
                        }
                    }

                    else
                    {
                        XElement value = null;
                        if (fCDataForXmlValueIsNeeded)
                        {
                            // CDATA keeps markup characters in the value literal instead of
                            // entity-escaped.
                            value = new XElement(nsPsf + sValueNodeName, new XCData(sNewValue));
                        }
                        else
                        {
                            value = new XElement(nsPsf + sValueNodeName, sNewValue);
                        }

                        // A new ParameterInit Value is typed xsd:string; a new Feature Option
                        // instead gets sNewValue as its name attribute.
                        if (eNodeType == AbstractPrintTicketCurrentValueNodeType.E_PT_ParameterInit)
                        {
                            XNamespace xsi = PrintTicketFeatureDescription.GetNamespace(PrintTicketNamespace.XSI);
                            XAttribute xAttrTypeString = new XAttribute(xsi + "type", "xsd:string");
                            value.Add(xAttrTypeString);
                        }
                        else
                        {
                            XAttribute xNodeNameAttribute = new XAttribute("name", sNewValue);
                            value.Add(xNodeNameAttribute);
                        }

                        XElement paramInitElement = new XElement(nsPsf + GetCurrentValueNodeTypeStringFromEnum(eNodeType), value);
                        XAttribute xAttrFeatureNameAttr = new XAttribute("name", sFeaturePrefix + ":" + sFeatureName);
                        paramInitElement.Add(xAttrFeatureNameAttr);

                        ticketRootXElement.Add(paramInitElement);
                    }
                }

                // The caller gets the same ticket instance it passed in, now modified.
                return ticketRootXElement;
            }
            catch (Exception exception)
            {
                string message = exception.Message;
                return null;
            }
        }

        /// <summary>
        /// Maps the capability node type to the element name searched for in PrintCapabilities; an
        /// unexpected value asserts and yields an empty name.
        /// </summary>
        public static string GetCapabilityNodeTypeStringFromEnum(AbstractPrintTicketCapabilityNodeType eNodeType)
        {
            switch (eNodeType)
            {
                case AbstractPrintTicketCapabilityNodeType.E_PT_Feature:
                    return "Feature";
                case AbstractPrintTicketCapabilityNodeType.E_PT_ParameterDef:
                    return "ParameterDef";
                default:
                    ObrefenDebug.Assert(false, "Unreachable");
                    return "";
            }
        }


        ///// <summary>
        ///// "Protected" meaning internal use only. Re-code this if this code is needed outside this class.
        ///// </summary>
        ///// <param name="ticketRootXElement"></param>
        ///// <param name="featureDescription"></param>
        ///// <param name="optionElement"></param>
        ///// <returns></returns>
        private static System.Tuple<string, string, PrintTicketNamespace, string, PrintSchemaConstrainedSetting, uint, uint> ParseCapabilityInformationForAnOption(XElement ticketRootXElement, PrintTicketFeatureDescription featureDescription, XElement optionElement, AbstractPrintTicketForUseWithAppAndDriverType _eForUseWithAppAndDriverType)
        {
            // Turns one capabilities Option into a tuple of name, display name, namespace enum,
            // namespace URI, constraint, width and height. The name comes from the Option's name
            // attribute or, when that is absent, from its first ScoredProperty's Value text;
            // otherwise the method returns null.
            XNamespace nsPsf = PrintTicketFeatureDescription.GetNamespace(PrintTicketNamespace.PSF); ;
            string sEnumeratedPlatformStringToGetConstituents = "";
            if (optionElement.Attribute("name") != null)
            {
                sEnumeratedPlatformStringToGetConstituents = optionElement.Attribute("name").Value;
            }
            else if (optionElement.Element(nsPsf + "ScoredProperty") != null)
            {
                sEnumeratedPlatformStringToGetConstituents = optionElement.Element(nsPsf + "ScoredProperty").Element(nsPsf + "Value").Value;
            }
            else
            {
                ObrefenDebug.Assert(false, "Unknown option value organization in the PrintTicket");
                return null;
            }

            var eNamespace = PrintTicketNamespace.Unknown;
            var sNamespace = "";
            string sName = "";
            // "psk:ISOA4" gives eNamespace PSK, sNamespace "psk" and sName "ISOA4"; an unprefixed
            // name gives Unknown and an empty prefix.
            SplitNameIntoNamespaceAndValue(sEnumeratedPlatformStringToGetConstituents, ref eNamespace, ref sNamespace, ref sName);

            string sXmlSchemaInstanceUri = "";
            if (sNamespace.Length > 0)
            {
                // The prefix is resolved against the declarations in scope at this Option element,
                // so the URI is whatever the capabilities document binds it to.
                sXmlSchemaInstanceUri = optionElement.GetNamespaceOfPrefix(sNamespace).ToString();
            }
            // An absent constrained attribute leaves the constraint at None. "psk:DeviceSettings"
            // becomes Device, and its prefix is parsed but not used.
            var sPlatformConstrainedString = (string)optionElement.Attribute("constrained");
            var eConstrainedNamespace = PrintTicketNamespace.Unknown;
            var eConstrained = PrintSchemaConstrainedSetting.None;
            if (sPlatformConstrainedString != null)
                SplitNameIntoNamespaceAndConstrainedEnum(sPlatformConstrainedString, ref eConstrainedNamespace, ref eConstrained);

            // The unprefixed name is the display name fallback.
            string sValueResult = sName;

            // This super-gnarly LINQ call you is finding us *the* only element matching the psk:DisplayName (e.g., friendly display name for an option, if we look at PrintCapabilities XML as an example).)
            var nodesWithDisplayNames = optionElement.Descendants().SelectMany(child => child.Attributes(), (child, attribute) => new { child, attribute })
                .Where(a => a.attribute.Value == "psk:DisplayName")
                                                      .Select(a => a.child.Element(nsPsf + "Value"));

            // Exactly one match is required; zero matches or several keep the option name. The
            // match tests every attribute value, not only name attributes.
            if (nodesWithDisplayNames != null && nodesWithDisplayNames.Count() == 1)
            {

                sValueResult = nodesWithDisplayNames.First().Value;
            }
            // Determine the size of the media if the media size is a media size or a custom size and attach it to the object
            uint uiWidth = 0;
            uint uiHeight = 0;

            if (sName == "CustomMediaSize")
            {
                // A custom size takes its dimensions from the ticket's current selection, so they
                // reflect what the ticket holds, not limits from the capabilities.
                MediaSizeFeatureValue resultMediaSize = PrintTicketCommon.GetCurrentValueMediaSizeFeatureFromXml(ticketRootXElement, featureDescription.FeatureName, _eForUseWithAppAndDriverType);
                uiWidth = resultMediaSize.uiWidthInMicrons;
                uiHeight = resultMediaSize.uiHeightInMicrons;
            }
            else
            {
                // Fixed sizes take their dimensions from the Option's own ScoredProperties, and
                // each one is used only when exactly one node carries "psk:MediaSizeWidth" or
                // "psk:MediaSizeHeight".
                var widthNodesWithMediaSizeWidth = optionElement.Descendants()
                    .SelectMany(child => child.Attributes(), (child, attribute) => new { child, attribute }).
                    Where(a => a.attribute.Value == "psk:MediaSizeWidth")
                    .Select(a => a.child.Element(nsPsf + "Value"));
                        
                if (widthNodesWithMediaSizeWidth != null && widthNodesWithMediaSizeWidth.Count() == 1)
                {
                    var widthNode = widthNodesWithMediaSizeWidth.First();
                    // Convert.ToUInt32 throws on non-numeric or negative text, and this method
                    // does not catch it.
                    uiWidth = Convert.ToUInt32(widthNode.Value);
                }

                var heightNodesWithMediaSizeHeight = optionElement.Descendants()
                    .SelectMany(child => child.Attributes(), (child, attribute) => new { child, attribute })
                    .Where(a => a.attribute.Value == "psk:MediaSizeHeight")
                    .Select(a => a.child.Element(nsPsf + "Value"));

                if (heightNodesWithMediaSizeHeight != null && heightNodesWithMediaSizeHeight.Count() == 1)
                {
                    var heightNode = heightNodesWithMediaSizeHeight.First();
                    uiHeight = Convert.ToUInt32(heightNode.Value);
                }
            }
            return new System.Tuple<string, string, PrintTicketNamespace, string, PrintSchemaConstrainedSetting, uint, uint>
                         (sName,   // Corresponds to names of options to tell XPS driver framework what to do, e.g., like "A5Transverse".  
                          sValueResult, // May in some cases be identical to sName but much more likely to be a friendly display name.
                          eNamespace, 
                          sXmlSchemaInstanceUri, 
                          eConstrained, // Constained may be a hard constraint like "PrintTicketSettings", "DeviceSettings" or "AdminSettings". None if this information hasn't been provided by PrintCapabilits.
                          uiWidth, 
                          uiHeight);
        }

        /// <summary>
        /// Returns all 'Option' named XElements found beneath the given feature in the PrintCapabilities,
        /// or null if the feature is not an option feature or is not found.
        /// </summary>
        /// <param name="printCapabilitiesAsXDocument"></param>
        /// <param name="featureDescription"></param>
        /// <returns></returns>
        private static IEnumerable<XElement> FindOptionCapabilityElementsForFeature(XDocument printCapabilitiesAsXDocument, PrintTicketFeatureDescription featureDescription)
    	{
    		// Only option-syntax features are searched; the others assert and return null.
    		if (featureDescription.Syntax != PrintTicketSyntax.PT_OPTION)
            {
                ObrefenDebug.Assert(false, "Invalid syntax. This feature, " + featureDescription.FeatureName + " is not an option feature.");
                return null;
            }

            XNamespace nsPsf = PrintTicketFeatureDescription.GetNamespace (PrintTicketNamespace.PSF);

    		XNamespace nsFeature = PrintTicketFeatureDescription.GetNamespace(featureDescription.Namespace);
            // The prefix is taken from the capabilities root, so a feature namespace the root does
            // not declare matches nothing.
            string sFeaturePrefix = printCapabilitiesAsXDocument.Root.GetPrefixOfNamespace(nsFeature);
            
            // This one finds feature 
    		var capabilityDefs = printCapabilitiesAsXDocument.Descendants(nsPsf + "Feature")
                                    .Where(featureElement => (string)featureElement.Attribute("name") == sFeaturePrefix + ":" + featureDescription.FeatureName);

            if (capabilityDefs != null && capabilityDefs.Count() != 0)
            {
                // Every Option descendant of every matched Feature is returned, including Options
                // nested deeper than direct children. The query is lazy and re-runs each time it
                // is enumerated.
                var foundOptions =  capabilityDefs.Descendants()
                    .Where(option => option.Name == nsPsf + "Option");

                return foundOptions;
            }
            return null;
        }
        #region EnumHelperMethods

        /// <summary>
        /// The prefix comparison ignores case under the current culture. An empty prefix quietly
        /// means Unknown, and any prefix not listed asserts and also yields Unknown, which leads
        /// SetCurrentValueOptionFeature to write the option name without a prefix.
        /// </summary>
        internal static PrintTicketNamespace GetNamespaceEnumFromString(string sNameSpace)
        {
            if ( sNameSpace.Equals("", StringComparison.CurrentCultureIgnoreCase) )
                return PrintTicketNamespace.Unknown;
            if ( sNameSpace.Equals("psf", StringComparison.CurrentCultureIgnoreCase) )
                return PrintTicketNamespace.PSF;
            if ( sNameSpace.Equals("psf2", StringComparison.CurrentCultureIgnoreCase) )
                return PrintTicketNamespace.PSF2;
            // Four different prefixes all map to the single NS000x value, so the enum alone does
            // not say which one was used.
            if ( sNameSpace.Equals("ns0000", StringComparison.CurrentCultureIgnoreCase) )
                return PrintTicketNamespace.NS000x;
            if ( sNameSpace.Equals("ns0001", StringComparison.CurrentCultureIgnoreCase) )
                return PrintTicketNamespace.NS000x;
            if ( sNameSpace.Equals("ns0002", StringComparison.CurrentCultureIgnoreCase) )
                return PrintTicketNamespace.NS000x;
            if ( sNameSpace.Equals("xrx", StringComparison.CurrentCultureIgnoreCase) )
                return PrintTicketNamespace.NS000x;
            if ( sNameSpace.Equals("psk", StringComparison.CurrentCultureIgnoreCase) )
                return PrintTicketNamespace.PSK;
            if ( sNameSpace.Equals("pskv11", StringComparison.CurrentCultureIgnoreCase) )
                return PrintTicketNamespace.PSKV11;
            if ( sNameSpace.Equals("xsd", StringComparison.CurrentCultureIgnoreCase) )
                return PrintTicketNamespace.XSD;
            if ( sNameSpace.Equals("xsi", StringComparison.CurrentCultureIgnoreCase) )
                return PrintTicketNamespace.XSI;

            ObrefenDebug.Assert(false, "Unreachable");
            return PrintTicketNamespace.Unknown;
        }

        /// <summary>
        /// Maps the constrained keyword, without its prefix, to the enum, ignoring case under the
        /// current culture; an unknown keyword asserts and maps to None.
        /// </summary>
        private static PrintSchemaConstrainedSetting GetConstrainedEnumFromString(string sConstrained)
        {
            if (sConstrained.Equals("None", StringComparison.CurrentCultureIgnoreCase))
                return PrintSchemaConstrainedSetting.None;
            if (sConstrained.Equals("AdminSettings", StringComparison.CurrentCultureIgnoreCase))
                return PrintSchemaConstrainedSetting.Admin;
            if (sConstrained.Equals("DeviceSettings", StringComparison.CurrentCultureIgnoreCase))
                return PrintSchemaConstrainedSetting.Device;
            if (sConstrained.Equals("PrintTicketSettings", StringComparison.CurrentCultureIgnoreCase))
                return PrintSchemaConstrainedSetting.PrintTicket;

            ObrefenDebug.Assert(false, "Unreachable");
            return PrintSchemaConstrainedSetting.None;
        }

        #endregion EnumHelperMethods

        #region PrintTicketCommonFeatureInformation


        /// <summary>
        /// Extracts the prefix that was supplied (from the namespaced tag, "psf" here, "ns000x", etc.
        ///  in in (e.g. <psf:ParameterInit name="xrx:JobPasscode"></psf:ParameterInit> */
        /// and also extracts whatever follows that: "JobStapleAllDocuments", "JobPasscode", etc. 
        /// 
        /// It also gives out the "eNamespace" enumeration type of whatever the namespace given is.  
        /// Note that the designator must be in our prefix list and have a namespaceuri that is in our 
        /// URI enumerated list.)
        /// </summary>
        /// <param name="sName"></param>
        /// <param name="eNamespace"></param>
        /// <param name="sNamespacePrefix"></param>
        /// <param name="sValue"></param>
        public static void SplitNameIntoNamespaceAndValue(string sName, ref PrintTicketNamespace eNamespace, ref string sNamespacePrefix, ref string sValue)
        {
            // The prefix is returned as text, and also mapped to an enum through the fixed prefix
            // list in GetNamespaceEnumFromString.
            SplitNameIntoNamespaceStringAndValue(sName, ref sNamespacePrefix, ref sValue);
            eNamespace = GetNamespaceEnumFromString(sNamespacePrefix);
        }


        /// <summary>
        /// Used for constrained attributes such as "psk:AdminSettings", which yields PSK and Admin.
        /// </summary>
        public static void SplitNameIntoNamespaceAndConstrainedEnum(string sName, ref PrintTicketNamespace eNamespace, ref PrintSchemaConstrainedSetting eConstrained)
        {
            var sValue = "";
            var sNamespace = "";
            SplitNameIntoNamespaceStringAndValue(sName, ref sNamespace, ref sValue);
            eNamespace = GetNamespaceEnumFromString(sNamespace);
            eConstrained = GetConstrainedEnumFromString(sValue);
        }
        /// <summary>
        /// x3:EnabledStatus - Essentially tokenizes a string by a colon 
        /// Example result x3 "EnabledStatus"
        ///                              ^ ^
        ///                              | value
        ///                              namespace
        /// </summary>
        /// <param name="sName">XML node name</param>
        /// <param name="sNamespace">Returned string of node's current name space</param>
        /// <param name="sValue">Returned string of the actual node name (without the namespace)</param>
        public static void SplitNameIntoNamespaceStringAndValue(string sName, ref string sNamespace, ref string sValue)
        {
            // Split keeps empty parts, so ":A4" gives two parts, "" and "A4", which is treated as
            // an empty prefix.
            var splitResults =  sName.Split(':');

            // One part is an unprefixed name, two parts are prefix and value, and three or more
            // (as in "a:b:c") assert and clear both outputs to "".
            switch (splitResults.Count())
            {
                 case 1:
                    sNamespace = "";
                    sValue = splitResults[0];
                    break;
                 case 2:
                    sNamespace = splitResults[0];
                    sValue = splitResults[1];
                    break;
                default:
                    ObrefenDebug.Assert(false, "Unreachable");
                    sNamespace = "";
                    sValue = "";
                    break;
            }
        }
        #endregion //PrintTicketCommonFeatureInformation

        //////////////////////..///////////////////////
        // MEMBER VARIABLES GO HERE
        //////////////////////..///////////////////////
        private static IList<PrintTicketFeatureDescription> _featureSuperset
            = new List<PrintTicketFeatureDescription>()
            {
                new PrintTicketFeatureDescription(AbstractPrintTicketFeature.E_PT_SimpleSecurePrint, "JobSimpleSecurePrint", PrintTicketNamespace.NS000x, AbstractPrintTicketCapabilityNodeType.E_PT_ParameterDef, AbstractPrintTicketCurrentValueNodeType.E_PT_ParameterInit, PrintTicketSyntax.PT_PASSWORD),

                new PrintTicketFeatureDescription(AbstractPrintTicketFeature.E_PT_Duplex, "JobDuplexAllDocumentsContiguously", PrintTicketNamespace.PSK, AbstractPrintTicketCapabilityNodeType.E_PT_Feature, AbstractPrintTicketCurrentValueNodeType.E_PT_Feature, PrintTicketSyntax.PT_OPTION),
                new PrintTicketFeatureDescription(AbstractPrintTicketFeature.E_PT_Collate, "DocumentCollate", PrintTicketNamespace.PSK, AbstractPrintTicketCapabilityNodeType.E_PT_Feature, AbstractPrintTicketCurrentValueNodeType.E_PT_Feature, PrintTicketSyntax.PT_OPTION),
                new PrintTicketFeatureDescription(AbstractPrintTicketFeature.E_PT_OutputColor, "PageOutputColor", PrintTicketNamespace.PSK, AbstractPrintTicketCapabilityNodeType.E_PT_Feature, AbstractPrintTicketCurrentValueNodeType.E_PT_Feature, PrintTicketSyntax.PT_OPTION),
                new PrintTicketFeatureDescription(AbstractPrintTicketFeature.E_PT_MediaSize, "PageMediaSize", PrintTicketNamespace.PSK, AbstractPrintTicketCapabilityNodeType.E_PT_Feature, AbstractPrintTicketCurrentValueNodeType.E_PT_Feature, PrintTicketSyntax.PT_OPTION),
                new PrintTicketFeatureDescription(AbstractPrintTicketFeature.E_PT_MediaType, "PageMediaType", PrintTicketNamespace.PSK, AbstractPrintTicketCapabilityNodeType.E_PT_Feature, AbstractPrintTicketCurrentValueNodeType.E_PT_Feature, PrintTicketSyntax.PT_OPTION),
                new PrintTicketFeatureDescription(AbstractPrintTicketFeature.E_PT_MediaColor, "PageMediaColor", PrintTicketNamespace.PSK, AbstractPrintTicketCapabilityNodeType.E_PT_Feature, AbstractPrintTicketCurrentValueNodeType.E_PT_Feature, PrintTicketSyntax.PT_OPTION),
                new PrintTicketFeatureDescription(AbstractPrintTicketFeature.E_PT_Staple, "JobStapleAllDocuments", PrintTicketNamespace.PSK, AbstractPrintTicketCapabilityNodeType.E_PT_Feature, AbstractPrintTicketCurrentValueNodeType.E_PT_Feature, PrintTicketSyntax.PT_OPTION),
                new PrintTicketFeatureDescription(AbstractPrintTicketFeature.E_PT_Copies, "JobCopiesAllDocuments", PrintTicketNamespace.PSK, AbstractPrintTicketCapabilityNodeType.E_PT_ParameterDef, AbstractPrintTicketCurrentValueNodeType.E_PT_ParameterInit, PrintTicketSyntax.PT_INTEGER),
                new PrintTicketFeatureDescription(AbstractPrintTicketFeature.E_PT_Orientation, "PageOrientation", PrintTicketNamespace.PSK, AbstractPrintTicketCapabilityNodeType.E_PT_Feature, AbstractPrintTicketCurrentValueNodeType.E_PT_Feature, PrintTicketSyntax.PT_OPTION),
                new PrintTicketFeatureDescription(AbstractPrintTicketFeature.E_PT_JobHolePunch, "JobHolePunch", PrintTicketNamespace.PSK, AbstractPrintTicketCapabilityNodeType.E_PT_Feature, AbstractPrintTicketCurrentValueNodeType.E_PT_Feature, PrintTicketSyntax.PT_OPTION),
                new PrintTicketFeatureDescription(AbstractPrintTicketFeature.E_PT_InputBin, "PageInputBin", PrintTicketNamespace.PSK, AbstractPrintTicketCapabilityNodeType.E_PT_Feature,AbstractPrintTicketCurrentValueNodeType.E_PT_Feature, PrintTicketSyntax.PT_OPTION),
                new PrintTicketFeatureDescription(AbstractPrintTicketFeature.E_PT_InputBin, "JobInputBin", PrintTicketNamespace.PSK, AbstractPrintTicketCapabilityNodeType.E_PT_Feature, AbstractPrintTicketCurrentValueNodeType.E_PT_Feature, PrintTicketSyntax.PT_OPTION),
                new PrintTicketFeatureDescription(AbstractPrintTicketFeature.E_PT_JobOutputBin, "JobOutputBin", PrintTicketNamespace.PSK, AbstractPrintTicketCapabilityNodeType.E_PT_Feature,  AbstractPrintTicketCurrentValueNodeType.E_PT_Feature, PrintTicketSyntax.PT_OPTION),
                new PrintTicketFeatureDescription(AbstractPrintTicketFeature.E_PT_JobIdentification, "JobIdentification", PrintTicketNamespace.NS000x, AbstractPrintTicketCapabilityNodeType.E_PT_Feature, AbstractPrintTicketCurrentValueNodeType.E_PT_Feature, PrintTicketSyntax.PT_OPTION),
                new PrintTicketFeatureDescription(AbstractPrintTicketFeature.E_PT_Fold, "JobBindAllDocuments", PrintTicketNamespace.PSK, AbstractPrintTicketCapabilityNodeType.E_PT_Feature,  AbstractPrintTicketCurrentValueNodeType.E_PT_Feature, PrintTicketSyntax.PT_OPTION),
                new PrintTicketFeatureDescription(AbstractPrintTicketFeature.E_PT_PageBorderless, "PageBorderless", PrintTicketNamespace.NS000x, AbstractPrintTicketCapabilityNodeType.E_PT_Feature,  AbstractPrintTicketCurrentValueNodeType.E_PT_Feature, PrintTicketSyntax.PT_OPTION),
                new PrintTicketFeatureDescription(AbstractPrintTicketFeature.E_PT_NUp, "JobNUpAllDocumentsContiguously", PrintTicketNamespace.PSK, AbstractPrintTicketCapabilityNodeType.E_PT_Feature, AbstractPrintTicketCurrentValueNodeType.E_PT_Feature, PrintTicketSyntax.PT_OPTION),
                new PrintTicketFeatureDescription(AbstractPrintTicketFeature.E_PT_NUp, "DocumentNUp", PrintTicketNamespace.PSK, AbstractPrintTicketCapabilityNodeType.E_PT_Feature, AbstractPrintTicketCurrentValueNodeType.E_PT_Feature, PrintTicketSyntax.PT_OPTION),
                new PrintTicketFeatureDescription(AbstractPrintTicketFeature.E_PT_Resolution,"PageResolution", PrintTicketNamespace.PSK, AbstractPrintTicketCapabilityNodeType.E_PT_Feature, AbstractPrintTicketCurrentValueNodeType.E_PT_Feature, PrintTicketSyntax.PT_OPTION),
                
                // Feature instead of ParameterDef because passcode is used on pdl printers, though ParameterDef.Value/Property thats also have the min/max sub-nodes related to bounds.
                new PrintTicketFeatureDescription(AbstractPrintTicketFeature.E_PT_Passcode,"JobPasscode", PrintTicketNamespace.PSKV11, AbstractPrintTicketCapabilityNodeType.E_PT_Feature, AbstractPrintTicketCurrentValueNodeType.E_PT_Feature, PrintTicketSyntax.PT_OPTION),
                new PrintTicketFeatureDescription(AbstractPrintTicketFeature.E_PT_PasscodeString,"JobPasscodeString", PrintTicketNamespace.PSKV11, AbstractPrintTicketCapabilityNodeType.E_PT_ParameterDef, AbstractPrintTicketCurrentValueNodeType.E_PT_ParameterInit, PrintTicketSyntax.PT_STRING),

                new PrintTicketFeatureDescription(AbstractPrintTicketFeature.E_PT_JobObrefenCompleteDocSettings, "JobObrefenCompleteDocSettings", PrintTicketNamespace.NS000x, AbstractPrintTicketCapabilityNodeType.E_PT_ParameterDef, AbstractPrintTicketCurrentValueNodeType.E_PT_ParameterInit, PrintTicketSyntax.PT_STRING),
                new PrintTicketFeatureDescription(AbstractPrintTicketFeature.E_PT_JobObrefenPublicDocSettings, "JobObrefenPublicDocSettings", PrintTicketNamespace.NS000x, AbstractPrintTicketCapabilityNodeType.E_PT_ParameterDef, AbstractPrintTicketCurrentValueNodeType.E_PT_ParameterInit, PrintTicketSyntax.PT_STRING)
            };
    } // F.
}// N.
