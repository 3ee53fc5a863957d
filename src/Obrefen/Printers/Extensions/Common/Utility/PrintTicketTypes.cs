/*
 * Holds the enums and plain data types that IAbstractPrintTicket's members take and return; the
 * data types are only public fields, with no logic of their own.
 */
using Microsoft.Samples.Printing.PrinterExtension.Types;

namespace Obrefen.Printers.Extensions.Common.Utility
{
    public enum AbstractPrintTicketFeature
    {
        E_PT_SimpleSecurePrint,
        E_PT_Duplex,
        E_PT_Collate,
        E_PT_OutputColor,
        E_PT_MediaSize,
        E_PT_MediaType,
        E_PT_MediaColor,
        E_PT_Staple,
        E_PT_Copies,
        E_PT_Orientation,
        E_PT_JobHolePunch,
        E_PT_InputBin,
        E_PT_JobOutputBin,
        E_PT_JobIdentification,
        E_PT_Fold,
        E_PT_PageBorderless,
        E_PT_NUp,
        E_PT_Resolution,
        E_PT_Passcode,
        E_PT_PasscodeString,
        E_PT_JobObrefenCompleteDocSettings,
        E_PT_JobObrefenPublicDocSettings
    }

    /// <summary>
    /// Identifies the XML namespace that a ticket element belongs to; Unknown is the first value,
    /// so it is also what an unset field of this type holds.
    /// </summary>
    public enum PrintTicketNamespace
    {
        Unknown,
        PSK,
        NS000x,
        PSF,
        PSF2,
        XSI,
        XSD,
        PSKV11,
        PSKV12
    }

    public enum AbstractPrintTicketCapabilityNodeType
    {
        E_PT_Feature,
        E_PT_ParameterDef
    }

    public enum AbstractPrintTicketCurrentValueNodeType
    {
        E_PT_Feature,
        E_PT_ParameterInit
    }

    public enum PrintTicketSyntax
    {
        PT_OPTION,
        PT_INTEGER,
        PT_STRING,
        PT_PASSWORD
    }

    public enum AbstractPrintTicketForUseWithAppAndDriverType
    {
        E_PT_NOT_FOR_USE_WITH_PSA,
        E_PT_DESKTOP_APP_AND_DRIVER,
        E_PT_USE_WITH_IPP_OR_UNIVERSAL_PRINT_CLASS_DRIVERS
    }

    /// <summary>
    /// The bounds that GetRangeCapability returns for an integer feature; being a struct, an unset
    /// value has both fields at 0.
    /// </summary>
    public struct RangeCapabilityWRT
    {
        public int iMin;
        public int iMax;
    }

    /// <summary>
    /// Sizes are unsigned microns; for example, an A4 sheet of 210 by 297 millimetres is 210000 by
    /// 297000.
    /// </summary>
    public sealed class MediaSizeFeatureValue
    {
        public string sSelectedPrintTicketMediaSizeName;
        public uint uiWidthInMicrons;
        public uint uiHeightInMicrons;
    }

    /// <summary>
    /// One allowed option: its ticket name, its display name, its namespace as both an enum and a
    /// URI, and its constraint as a PrinterExtension sample type.
    /// </summary>
    public class OptionValueCapability
    {
        public string sOptionName;
        public string sOptionDisplayName;
        public PrintTicketNamespace xmlNamespace;
        public string sXmlNamespaceUri;
        public PrintSchemaConstrainedSetting eConstrainedSetting;
    }

    public sealed class MediaSizeOptionValueCapability : OptionValueCapability
    {
        public uint uiWidthInMicrons;
        public uint uiHeightInMicrons;
    }
}
