/*
 * Reformats an XML string: GetPrettyPrintedXml parses it with XDocument.Parse, which throws on
 * malformed input, and saves it indented into a string writer.
 */
using System.Xml.XPath;
using System.Xml.Schema;
using System.Xml.Linq;
using System.Xml.Serialization;
using System.Xml.Xsl;
using System.Text;
using System.IO;
using System.Management;
using System.CodeDom.Compiler;
using Microsoft.CSharp;
using Microsoft.ApplicationInsights;

namespace Obrefen.Printers.Extensions.Common.Utility
{
	public sealed class XmlUtilities
	{
        private class Utf8StringWriter : StringWriter
        {
            /// <summary>
            /// Reporting UTF-8 makes the saved XML declaration say utf-8 instead of the utf-16 a
            /// plain StringWriter gives.
            /// </summary>
            public override System.Text.Encoding Encoding { get { return System.Text.Encoding.UTF8; } }
        }

        public static string GetPrettyPrintedXml(string sOriginalXml)
        {
            using (StringWriter strWriter = new Utf8StringWriter())
            {
                XDocument xDoc = new XDocument();
                xDoc = XDocument.Parse(sOriginalXml);
                xDoc.Save(strWriter, SaveOptions.None);
                return strWriter.ToString();
            }
        }
    }
}
