/*
 * Wraps PrintTicketCommon so callers can look up print-ticket feature descriptions, capability
 * node type strings and namespace enums without naming a ticket type; each method hands back
 * PrintTicketCommon's result unchanged.
 */
using System;
using System.Xml.Linq;
using BrabeVik.PrintHelper;

namespace Obrefen.Printers.Extensions.Common.Utility
{
    public static class PrintTicketAndPrintDeviceHelper
    {
        public static PrintTicketFeatureDescription GetFeatureDescriptionForFeatureName(String sFeature)
        {
            // The ticket type is fixed to the IPP or Universal Print class driver variant; a
            // lookup for any other variant has to call PrintTicketCommon directly.
            PrintTicketFeatureDescription featureDescription = PrintTicketCommon.GetFeatureDescriptionForFeatureName(sFeature, AbstractPrintTicketForUseWithAppAndDriverType.E_PT_USE_WITH_IPP_OR_UNIVERSAL_PRINT_CLASS_DRIVERS);

            return featureDescription;
        }

        public static string GetCapabilityNodeTypeStringFromEnum(AbstractPrintTicketCapabilityNodeType eNodeType)
        {
            return PrintTicketCommon.GetCapabilityNodeTypeStringFromEnum(eNodeType);
        }

        public static PrintTicketNamespace GetNamespaceEnumFromString(String sNameSpace)
        {
            PrintTicketNamespace ePrintTicketNamespace = PrintTicketCommon.GetNamespaceEnumFromString(sNameSpace);

            return ePrintTicketNamespace;
        }
    }
}
