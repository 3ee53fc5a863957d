// Stand-in for the printer-extension sample's PrintSchemaConstrainedSetting: who constrains a print
// capability option.
namespace Microsoft.Samples.Printing.PrinterExtension.Types
{
    public enum PrintSchemaConstrainedSetting
    {
        None = 0,
        PrintTicket = 1,
        Admin = 2,
        Device = 3
    }
}
