/*
 * Declares the print ticket operations that its implementations share: looking up features and
 * their display names, reading each feature's current value by its kind (integer, option, string,
 * media size), reading the values the printer allows, setting or removing values, and producing
 * the ticket and capabilities as XML text. Most members name a feature by string, while
 * GetPrintTicketFeatureName and GetFeatureDescriptionForFeatureEnum take an
 * AbstractPrintTicketFeature, so callers can start from the enum.
 */
using System.Collections.Generic;

namespace Obrefen.Printers.Extensions.Common.Utility
{
    /// <summary>
    /// What a print ticket offers, whether it is kept as XML only (XmlOnlyPrintTicket) or through
    /// System.Printing (SystemPrintingPrintTicket).
    /// </summary>
    public interface IAbstractPrintTicket
    {
        bool PrintTicketChanged { get; }

        bool IsSecurePrintSupported();
        bool IsSupportedPrintTicketFeature(string sPrintTicketFeatureName);
        string GetFeatureDisplayName(string sPrintTicketFeatureName);
        PrintTicketFeatureDescription GetFeatureDescriptionForFeatureName(string sFeature);
        PrintTicketFeatureDescription GetFeatureDescriptionForFeatureEnum(AbstractPrintTicketFeature eFeature);
        IList<string> GetWellKnownPrintTicketFeatureNames();
        string GetPrintTicketFeatureName(AbstractPrintTicketFeature eFeature);

        int GetCurrentValueIntegerFeature(string sPrintTicketFeatureName);
        string GetCurrentValueOptionFeature(string sPrintTicketFeatureName);
        string GetCurrentValueStringFeature(string sPrintTicketFeatureName);
        MediaSizeFeatureValue GetCurrentValueMediaSizeFeature(string sPrintTicketFeatureName);
        string GetCurrentValueBase64EncodedCompleteDocSettings();
        string GetCurrentValueJobSimpleSecurePrintPassword();
        string GetJobObrefenPublicDocSettingsXml();

        /// <summary>
        /// Capability queries describe the allowed values rather than the current choice: a minimum
        /// and maximum for an integer feature, or a list of options, which for media sizes also
        /// carries each size in microns.
        /// </summary>
        RangeCapabilityWRT GetRangeCapability(string sPrintTicketFeatureName);
        IList<OptionValueCapability> GetCapabilitiesOptionFeature(string sPrintTicketFeatureName);
        IList<MediaSizeOptionValueCapability> GetCapabilitiesMediaSizeFeature(string sPrintTicketFeatureName);

        void SetCurrentValueIntegerFeature(string sPrintTicketFeatureName, int iNewValue);
        void SetCurrentValueOptionFeature(string sPrintTicketFeatureName, string sPrintTicketOptionName);
        void SetCurrentValueStringFeature(string sPrintTicketFeatureName, string csNewValue);
        /// <summary>
        /// A media size is set by its option name together with its width and height in microns.
        /// </summary>
        void SetCurrentValueMediaSizeFeature(string sPrintTicketFeatureName, string sPrintTicketOptionName, int iWidthInMicrons, int iHeightInMicrons);
        void SetCurrentValueBase64EncodedCompleteDocSettings(string sNewBase64EncodedCompleteDocSettings);
        void SetJobObrefenPublicDocSettingsXml(string sUpdatedJobObrefenPublicDocSettingsXml);
        void RemoveSecurePrintFeature();
        void RemovePrintTicketFeature(string sPrintTicketFeatureName);
        void CommitPrintTicketChanges();

        string GetPrintTicketAsXmlString(bool prettyPrintedXml);
        string GetPrintCapabilitiesAsXmlString(bool prettyPrintedXml);
        string GetPrintTicketImplementationNameForDebug();
    }
}
