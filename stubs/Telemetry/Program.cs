// Stand-in for Application Insights' ingestion service, run as "TelemetryCollector.exe <port>": listens on
// http://localhost:<port>/, takes the channel's POST /v2/track (newline-delimited JSON, gzip-compressed or
// not), prints each item's name, iKey, and message or event name, and replies 200 with the items counted.
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace TelemetryCollector
{
    internal static class Program
    {
        internal static int Main(string[] args)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://localhost:{int.Parse(args[0])}/");
            listener.Start();
            Console.WriteLine($"Listening on http://localhost:{args[0]}/");
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                HttpListenerRequest request = context.Request;
                if (request.HttpMethod != "POST" || request.Url.AbsolutePath != "/v2/track")
                {
                    context.Response.StatusCode = 404;
                    context.Response.Close();
                    continue;
                }

                Stream body = request.Headers["Content-Encoding"] == "gzip" ? new GZipStream(request.InputStream, CompressionMode.Decompress) : request.InputStream;
                string[] lines = new StreamReader(body, Encoding.UTF8).ReadToEnd().Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
                foreach (string line in lines)
                {
                    XElement item = XElement.Load(JsonReaderWriterFactory.CreateJsonReader(Encoding.UTF8.GetBytes(line), XmlDictionaryReaderQuotas.Max));
                    XElement baseData = item.Element("data")?.Element("baseData");
                    Console.WriteLine($"{(string)item.Element("name")} iKey={(string)item.Element("iKey")}");
                    Console.WriteLine($"  {(string)baseData?.Element("message") ?? (string)baseData?.Element("name")}");
                    Console.Out.Flush();
                }

                // Every line counts as received and accepted, with an empty errors list, whereas
                // the real ingestion service checks each item and reports the ones it rejects.
                byte[] reply = Encoding.UTF8.GetBytes($"{{\"itemsReceived\":{lines.Length},\"itemsAccepted\":{lines.Length},\"errors\":[]}}");
                context.Response.ContentType = "application/json";
                context.Response.OutputStream.Write(reply, 0, reply.Length);
                context.Response.Close();
            }
        }
    }
}
