/*
 * Turns a ValueSet into an XML string and back, using one DataContractSerializer held per
 * instance.
 */
using System.IO;
using System.Text;
using System.Xml;
using Windows.Foundation.Collections;
using System.Runtime.Serialization;

namespace Obrefen.Printers.Extensions.StoreApp.Utility
{
    public class ValueSetSerializer
    {
        // This is a wrapper of DataContractSerializer to call its WriteObject() and ReadObject() methods for ValueSet
        private DataContractSerializer _DataContractSerializer = new DataContractSerializer(typeof(ValueSet));

        public string SerializeValueSetToXmlString(ValueSet valueSet)
        {
            string xml;
            using (MemoryStream memoryStream = new MemoryStream())
            {
                // The writer is disposed before the stream is read so that its buffered output is
                // flushed into the memory stream.
                using (XmlWriter writer = XmlWriter.Create(memoryStream))
                {
                    _DataContractSerializer.WriteObject(writer, valueSet);
                }

                using (StreamReader reader = new StreamReader(memoryStream))
                {
                    // Writing left the position at the end of the stream, so it is rewound before
                    // ReadToEnd.
                    memoryStream.Seek(0, SeekOrigin.Begin);
                    xml = reader.ReadToEnd();
                }
            }

            return xml;
        }

        public ValueSet DeserializeValueSetFromXmlString(string serializedValueSet)
        {
            ValueSet deserializedValueSet;
            byte[] bytes = Encoding.UTF8.GetBytes(serializedValueSet);
            XmlDictionaryReaderQuotas quotas = new XmlDictionaryReaderQuotas();
            // Caps each string in the XML at 131072 characters (128 × 1024); a longer value makes
            // the read fail, while the other quotas keep their defaults.
            quotas.MaxStringContentLength = 1024 * 128;
            using (var reader = XmlDictionaryReader.CreateTextReader(bytes, quotas))
            {
                deserializedValueSet = (ValueSet)this._DataContractSerializer.ReadObject(reader);
            }

            return deserializedValueSet;
        }
    }
}
