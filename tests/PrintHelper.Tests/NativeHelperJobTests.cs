/*
 * Runs AppServiceMethods jobs through Jobs.Run, each test inside a fresh AppDataFolder, and
 * asserts on the named return variables. Some tests first write fixture files under that folder (a
 * printer's form list, an SNMP agent's data), and the assertions expect their contents to show up
 * in the results. Because the folder is new for every test, a log, queue or SNMP value from one
 * test cannot reach another.
 */
using System;
using System.IO;
using System.Xml.Linq;
using System.Linq;
using BrabeVik.PrintHelper;
using Obrefen.Printers.Extensions.Common.Utility;
using Xunit;

namespace PrintHelper.Tests
{
    public class NativeHelperJobTests
    {
        [Fact]
        public void TheNativeHelperLoadsAndKeepsTheLog()
        {
            using (var appData = new AppDataFolder())
            {
                Jobs.Run("TestLoadingOfPrintHelperUtilitiesDll");
                // The error is logged inside the indent scope, so its line should carry the
                // indent; the three spaces after [Error] in the pattern are where that indent is
                // expected.
                using (Logging.LogIndentForScope())
                {
                    Logging.LogErr("indented error");
                }

                // Single() throws unless the log holds exactly one line, so the load job itself
                // must leave nothing in the log, and the pattern also requires the caller's file,
                // line and method name.
                string line = File.ReadAllLines(appData.File("PrintHelperUtilities.log")).Single();
                Assert.Matches(@"\[Error\]   .*NativeHelperJobTests\.cs\(\d+\) TheNativeHelperLoadsAndKeepsTheLog: indented error$", line);
            }
        }

        [Fact]
        public void AnInstalledIppQueueReportsItsHostAndAnUnknownQueueAnError()
        {
            using (new AppDataFolder())
            {
                var install = Jobs.Run("InstallIppQueue", ("sPortOrHostName", "127.0.0.1"));
                var installWithNoHost = Jobs.Run("InstallIppQueue", ("sPortOrHostName", ""));

                var installed = Jobs.Run("GetIpOrHostnameUsingDesktopAppStandardMethod", ("PrintQueueName", "127.0.0.1"), ("IgnoreManualOverrides", false));
                var unknown = Jobs.Run("GetIpOrHostnameUsingDesktopAppStandardMethod", ("PrintQueueName", "NoSuchQueue"), ("IgnoreManualOverrides", false));

                Assert.Equal((true, false), ((bool)install.GetReturnVariableValueByName("Result"), (bool)installWithNoHost.GetReturnVariableValueByName("Result")));
                Assert.Equal((0, "127.0.0.1", 1, "public"), ((int)installed.GetReturnVariableValueByName("StatusReturnEnumValue"), (string)installed.GetReturnVariableValueByName("IpOrHostName"),
                    (int)installed.GetReturnVariableValueByName("PortMonitorTypeEnumValue"), (string)installed.GetReturnVariableValueByName("SnmpReadCommunityName")));
                // An unknown queue gives status 1, an empty host and port monitor type -1; its
                // SNMP community is not checked.
                Assert.Equal((1, "", -1), ((int)unknown.GetReturnVariableValueByName("StatusReturnEnumValue"), (string)unknown.GetReturnVariableValueByName("IpOrHostName"),
                    (int)unknown.GetReturnVariableValueByName("PortMonitorTypeEnumValue")));
            }
        }

        [Fact]
        public void TheFormsDatabaseListsBuiltInAndPrinterForms()
        {
            using (var appData = new AppDataFolder())
            {
                Directory.CreateDirectory(appData.File("Spooler", "Office"));
                // The printer's form list has one line of name, width and height; A4's expected
                // width of 210000 for its 210 mm shows sizes are in thousandths of a millimetre,
                // so 101600 by 152400 is 4 by 6 inches.
                File.WriteAllText(appData.File("Spooler", "Office", "Forms.txt"), "Label 4x6,101600,152400\n");

                var all = Jobs.Run("EnumerateFormsDatabase", ("PrinterName", "Office"), ("IncludeBuiltInForms", true), ("IncludePrinterForms", true));
                var unknown = Jobs.Run("EnumerateFormsDatabase", ("PrinterName", "NoSuchQueue"), ("IncludeBuiltInForms", true), ("IncludePrinterForms", true));

                var forms = XDocument.Parse((string)all.GetReturnVariableValueByName("FormDataXml")).Root.Elements("Form").ToList();
                // NumForms must agree with the number of Form elements actually in FormDataXml.
                Assert.Equal(forms.Count, all.GetReturnVariableValueByName("NumForms"));
                Assert.Contains(forms, f => (string)f.Attribute("Name") == "A4" && (string)f.Attribute("Width") == "210000");
                // Last() requires the printer's own forms to come after the built-in ones.
                Assert.Equal("Label 4x6", (string)forms.Last().Attribute("Name"));
                // An unknown printer is reported by NumForms -1, not by an empty list.
                Assert.Equal(-1, unknown.GetReturnVariableValueByName("NumForms"));
            }
        }

        [Fact]
        public void SnmpSetThenGetAndTheAgentsRefusals()
        {
            using (var appData = new AppDataFolder())
            {
                Directory.CreateDirectory(appData.File("Snmp"));
                // The agent file grants read to public and write to private, and holds one OID of
                // type 4 with the value Lab.
                File.WriteAllText(appData.File("Snmp", "printer.local.txt"), "read public\nwrite private\n1.3.6.1.2.1.1.5.0 4 Lab\n");
                Func<string, int, string, FunctionDescription> get = (oid, type, community) => Jobs.Run("SnmpGetValueByType", ("IpOrHostname", "printer.local"), ("Oid", oid), ("DataType", type), ("ReadCommunityStringOrNull", community));

                // The write parameter name starts with a lowercase w, unlike the read one, and is
                // passed exactly as the job expects it.
                var set = Jobs.Run("SnmpSetValueByType", ("IpOrHostname", "printer.local"), ("Oid", "1.3.6.1.2.1.1.5.0"), ("DataType", 4), ("NewValueString", "Front Desk"), ("writeCommunityStringOrNull", "private"));
                var name = get("1.3.6.1.2.1.1.5.0", 4, "public");

                Assert.Equal(0, set.GetReturnVariableValueByName("ReturnValue"));
                // Reading Front Desk rather than Lab shows that the set persisted and that a later
                // get sees it.
                Assert.Equal((0, "Front Desk"), ((int)name.GetReturnVariableValueByName("ReturnValue"), (string)name.GetReturnVariableValueByName("ValueRead")));
                Assert.Equal(2, get("1.3.6.1.2.1.1.5.0", 4, "wrong").GetReturnVariableValueByName("ReturnValue"));
                // Both refusals give 2: a read with an unknown community, and a write using the
                // read-only community.
                Assert.Equal(2, Jobs.Run("SnmpSetValueByType", ("IpOrHostname", "printer.local"), ("Oid", "1.3.6.1.2.1.1.5.0"), ("DataType", 4), ("NewValueString", "x"), ("writeCommunityStringOrNull", "public")).GetReturnVariableValueByName("ReturnValue"));
            }
        }
    }
}
