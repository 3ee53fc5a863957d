/*
 * Checks the registry and XML-configuration jobs by running each one through Jobs.Run and reading
 * its named return variables. The registry test writes its values under a per-user subkey that is
 * wrapped in SavedRegistryValue for the length of the test. The configuration test reuses one file
 * path inside a fresh AppDataFolder for three runs: with no file, with a valid file and with
 * truncated XML.
 */
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Xunit;

namespace PrintHelper.Tests
{
    public class RegistryAndConfigurationJobTests
    {
        [Fact]
        public void RegistryJobsReadAValueAndEveryValueOfAKey()
        {
            using (var key = new SavedRegistryValue(Registry.CurrentUser, @"Software\PrintHelperTests\Registry", "Name"))
            {
                // Three values of two kinds are written, so the reads can show how a DWORD, a
                // string and an absent value each come back.
                key.Key.SetValue("Name", "Value");
                key.Key.SetValue("Count", 7, RegistryValueKind.DWord);
                key.Key.SetValue("Other", "Text");

                // The DWORD comes back as the int 7, not as a string, which the first assertion
                // relies on.
                var read = Jobs.Run("ReadRegistryValue", ("RootName", "HKEY_CURRENT_USER"), ("SubkeyName", @"Software\PrintHelperTests\Registry"), ("ValueName", "Count"), ("DefaultValue", "none"));
                // A subkey path with a leading backslash still finds the key, as the assertion on
                // "Value" shows.
                var leadingBackslash = Jobs.Run("ReadRegistryValue", ("RootName", "HKEY_CURRENT_USER"), ("SubkeyName", @"\Software\PrintHelperTests\Registry"), ("ValueName", "Name"), ("DefaultValue", "none"));
                var missing = Jobs.Run("ReadRegistryValue", ("RootName", "HKEY_CURRENT_USER"), ("SubkeyName", @"Software\PrintHelperTests\Registry"), ("ValueName", "Absent"), ("DefaultValue", "none"));
                // The enumeration returns "name=value" pairs joined with '|'. Only the two string
                // values are expected, so the DWORD "Count" is left out.
                var values = Jobs.Run("EnumerateRegistryValueStrings", ("RootName", "HKEY_CURRENT_USER"), ("SubkeyName", @"Software\PrintHelperTests\Registry"));

                Assert.Equal(7, read.GetReturnVariableValueByName("CurrentValue"));
                Assert.Equal("Value", leadingBackslash.GetReturnVariableValueByName("CurrentValue"));
                Assert.Equal("none", missing.GetReturnVariableValueByName("CurrentValue"));
                // The pairs are sorted before comparing because the test does not depend on the
                // order in which the key lists its values.
                Assert.Equal(new[] { "Name=Value", "Other=Text" }, ((string)values.GetReturnVariableValueByName("Values")).Split('|').OrderBy(v => v));
            }
        }

        [Fact]
        public void ConfigurationGivesDefaultsDisabledFeaturesOrTheParsingError()
        {
            using (var appData = new AppDataFolder())
            {
                string path = appData.File("CommonConfiguration.xml");
                // The file does not exist yet, so this run shows the values used when there is no
                // configuration.
                var defaults = Jobs.Run("ReadXMLConfigurationProperties", ("FilePath", path));

                File.WriteAllText(path,
                    "<Configuration><Feature Name=\"Scan\" State=\"Disabled\"/><Feature Name=\"OrderSupplies\" State=\"Enabled\"/>" +
                    "<Feature Name=\"PrintingFromAppsOptions\"><Option Value=\"PFAOpenPrintPreview\"/></Feature></Configuration>");
                // A feature with State "Disabled" maps to "yes" in its Disable* variable, and
                // "Enabled" maps to "no". The PFAOpenPrintPreview option comes back as
                // "open-print-preview".
                var configured = Jobs.Run("ReadXMLConfigurationProperties", ("FilePath", path));

                File.WriteAllText(path, "<Configuration><Feature Name=\"Scan\">");
                // The file is cut off mid-element, so the XML parser fails.
                var malformed = Jobs.Run("ReadXMLConfigurationProperties", ("FilePath", path));

                Assert.Equal(("no", "no", "", ""), ((string)defaults.GetReturnVariableValueByName("DisableScan"), (string)defaults.GetReturnVariableValueByName("DisplayXmlConfigParsingError"),
                    (string)defaults.GetReturnVariableValueByName("XmlConfigParsingErrorMessage"), (string)defaults.GetReturnVariableValueByName("PrintingFromAppsOptions")));
                Assert.Equal(("yes", "no", "open-print-preview"), ((string)configured.GetReturnVariableValueByName("DisableScan"),
                    (string)configured.GetReturnVariableValueByName("DisableOrderSupplies"), (string)configured.GetReturnVariableValueByName("PrintingFromAppsOptions")));
                // The error text starts with the exception type name. DisplayXmlConfigParsingError
                // stays "no" here, while XmlConfigServiceTests gets "yes" once ShowParseErrors is
                // 1.
                Assert.StartsWith("System.Xml.XmlException", (string)malformed.GetReturnVariableValueByName("XmlConfigParsingErrorMessage"));
                Assert.Equal("no", malformed.GetReturnVariableValueByName("DisplayXmlConfigParsingError"));
            }
        }
    }
}
