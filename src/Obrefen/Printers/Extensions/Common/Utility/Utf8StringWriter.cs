/*
 * A StringWriter that reports UTF-8, so XML declarations written through it say utf-8, not utf-16.
 */
using System.Text;

namespace Obrefen.Printers.Extensions.Common.Utility
{
    class Utf8StringWriter : System.IO.StringWriter
    {
        public override Encoding Encoding
        {
            get {
                return Encoding.UTF8;
            }
        }
    }
}
