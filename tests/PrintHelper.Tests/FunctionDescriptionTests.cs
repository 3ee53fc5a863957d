/*
 * Round-trips a FunctionDescription carrying a string, a bool and an int through ToValueSet,
 * ValueSetSerializer's XML string and CreateFromValueSet, then reads each argument back into a
 * typed local to show that the CLR type and value both survive.
 */
using Obrefen.Printers.Extensions.Common.Utility;
using Obrefen.Printers.Extensions.StoreApp.Utility;
using Xunit;

namespace PrintHelper.Tests
{
    public class FunctionDescriptionTests
    {
        [Fact]
        public void ArgumentsKeepTheirClrTypesThroughTheSerializedValueSet()
        {
            var request = new FunctionDescription("EnumerateFormsDatabase");
            request.AddArgByNameIfNotNull("PrinterName", "Office");
            request.AddArgByNameIfNotNull("IncludeBuiltInForms", true);
            request.AddArgByNameIfNotNull("Count", 3);
            var serializer = new ValueSetSerializer();

            FunctionDescription received = FunctionDescription.CreateFromValueSet(
                serializer.DeserializeValueSetFromXmlString(serializer.SerializeValueSetToXmlString(request.ToValueSet())));

            // Assigning the result straight to string, bool and int locals compiles only if
            // GetArgumentValueByName returns dynamic, so an argument that came back as another
            // type fails here at run time, before the Assert.
            string printerName = received.GetArgumentValueByName("PrinterName");
            bool includeBuiltInForms = received.GetArgumentValueByName("IncludeBuiltInForms");
            int count = received.GetArgumentValueByName("Count");
            Assert.Equal(("Office", true, 3), (printerName, includeBuiltInForms, count));
        }
    }
}
