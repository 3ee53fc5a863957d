/*
 * Describes one print ticket feature: its abstract enum, its XML name, its namespace, how its
 * capability and current-value nodes are shaped, and its syntax. It also maps between a namespace
 * enum and its namespace URI string in both directions. The two GetNamespace overloads are mirror
 * images, so GetNamespace(GetNamespace(PrintTicketNamespace.PSK)) yields PSK again. Adding a
 * namespace value therefore needs a case in both switches, or the round trip breaks. Instances
 * cannot change once built, because every setter is private and only the constructors assign.
 */
namespace Obrefen.Printers.Extensions.Common.Utility
{
   /// <summary>
   /// Immutable after construction. Callers look up a description and read its Namespace and node
   /// types to locate a feature in ticket or capabilities XML.
   /// </summary>
   public sealed class PrintTicketFeatureDescription
   {
      /// <summary>
      /// Stores each argument as given, with no null or range checks, so an empty or null feature
      /// name is kept as is.
      /// </summary>
      public PrintTicketFeatureDescription(AbstractPrintTicketFeature eAbstractFeature,
                                           string             feature,
                                           PrintTicketNamespace       ticketNamespace,
                                           AbstractPrintTicketCapabilityNodeType eCapabilityNodeType,
                                           AbstractPrintTicketCurrentValueNodeType eCurrentValueNodeType,
                                           PrintTicketSyntax          pteSyntax)
      {
         this.AbstractFeature        = eAbstractFeature;
         this.FeatureName            = feature;
         this.Namespace              = ticketNamespace;
         this.CapabilityNodeType     = eCapabilityNodeType;
         this.CurrentValueNodeType   = eCurrentValueNodeType;
         this.Syntax                 = pteSyntax;
      }

      /// <summary>
      /// Copies every member of otherDescription except Namespace, which comes from
      /// eNamespaceOverride. For example, a PSK description overridden with PSKV11 keeps its
      /// feature name and node types but resolves through the v1.1 keyword namespace.
      /// </summary>
      public PrintTicketFeatureDescription(PrintTicketFeatureDescription otherDescription,
                                           PrintTicketNamespace eNamespaceOverride)
      {
         this.AbstractFeature        = otherDescription.AbstractFeature;
         this.FeatureName            = otherDescription.FeatureName;
         this.Namespace              = eNamespaceOverride;
         this.CapabilityNodeType     = otherDescription.CapabilityNodeType;
         this.CurrentValueNodeType   = otherDescription.CurrentValueNodeType;
         this.Syntax                 = otherDescription.Syntax;
      }

      /// <summary>
      /// Every property has a private setter, so only the two constructors above assign these
      /// values.
      /// </summary>
      public AbstractPrintTicketFeature             AbstractFeature          { get; private set; }
      public string                                 FeatureName              { get; private set; }
      public PrintTicketNamespace                   Namespace                { get; private set; }

      public AbstractPrintTicketCapabilityNodeType  CapabilityNodeType       { get; private set; }
      public AbstractPrintTicketCurrentValueNodeType CurrentValueNodeType    { get; private set; }

      public PrintTicketSyntax                      Syntax                   { get; private set; }

      /// <summary>
      /// Returns the namespace URI for a known enum value. The returned string converts implicitly
      /// to an XNamespace where callers need one.
      /// </summary>
      public static string GetNamespace(PrintTicketNamespace eNamespace)
      {
         switch(eNamespace)
         {
            case PrintTicketNamespace.PSK:
               {
                  return "http://schemas.microsoft.com/windows/2003/08/printing/printschemakeywords";
               }
            case PrintTicketNamespace.NS000x:
               {
                  return "http://xml.namespaces.obrefen.com/enterprise/print/driver/native/printSchemaPrivateKeywords/2006/11";
               }
            case PrintTicketNamespace.PSF:
               {
                  return "http://schemas.microsoft.com/windows/2003/08/printing/printschemaframework";
               }
            case PrintTicketNamespace.PSF2:
               {
                  return "http://schemas.microsoft.com/windows/2013/12/printing/printschemaframework2";
               }
            case PrintTicketNamespace.XSI:
               {
                  return "http://www.w3.org/2001/XMLSchema-instance";
               }
            case PrintTicketNamespace.XSD:
               {
                  return "http://www.w3.org/2001/XMLSchema";
               }
            case PrintTicketNamespace.PSKV11:
               {
                  return "http://schemas.microsoft.com/windows/2013/05/printing/printschemakeywordsv11";
               }
            case PrintTicketNamespace.PSKV12:
               {
                  return "http://schemas.microsoft.com/windows/2013/12/printing/printschemakeywordsv12";
               }
         }
         // An enum value with no case, such as PrintTicketNamespace.Unknown, reaches this assert
         // and then yields an empty string rather than throwing.
         ObrefenDebug.Assert(false, "Unreachable");
         return "";
      }

      /// <summary>
      /// Reverse mapping from URI to enum; the comparison is exact and case-sensitive.
      /// </summary>
      public static PrintTicketNamespace GetNamespace(string sNamespace)
      {
         // A C# string switch compares ordinally, so a URI with different casing or a trailing
         // slash matches no case.
         switch(sNamespace)
         {
            case "http://schemas.microsoft.com/windows/2003/08/printing/printschemakeywords":
               {
                  return PrintTicketNamespace.PSK;
               }
            case "http://xml.namespaces.obrefen.com/enterprise/print/driver/native/printSchemaPrivateKeywords/2006/11":
               {
                  return PrintTicketNamespace.NS000x;
               }
            case "http://schemas.microsoft.com/windows/2003/08/printing/printschemaframework":
               {
                  return PrintTicketNamespace.PSF;
               }
            case "http://schemas.microsoft.com/windows/2013/12/printing/printschemaframework2":
               {
                  return PrintTicketNamespace.PSF2;
               }
            case "http://www.w3.org/2001/XMLSchema-instance":
               {
                  return PrintTicketNamespace.XSI;
               }
            case "http://www.w3.org/2001/XMLSchema":
               {
                  return PrintTicketNamespace.XSD;
               }
            case "http://schemas.microsoft.com/windows/2013/05/printing/printschemakeywordsv11":
               {
                  return PrintTicketNamespace.PSKV11;
               }
            case "http://schemas.microsoft.com/windows/2013/12/printing/printschemakeywordsv12":
               {
                  return PrintTicketNamespace.PSKV12;
               }
         }
         // Any unmatched input, including null or empty, returns Unknown instead of throwing, so
         // callers must check for Unknown themselves.
         return PrintTicketNamespace.Unknown;
      }
   };
};
