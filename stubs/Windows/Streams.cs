// Stand-in for the Windows Runtime's Windows.Storage.Streams and Windows.Security.Cryptography:
// streams and buffers are plain .NET streams and byte arrays here.
using System.IO;
using System.Threading.Tasks;
using Windows.Foundation;

namespace Windows.Storage.Streams
{
    /// <summary>
    /// Unlike the Windows Runtime's IBuffer, IInputStream and IOutputStream, which expose Capacity
    /// and Length, ReadAsync, and WriteAsync and FlushAsync, these three declare no members.
    /// </summary>
    public interface IBuffer { }
    public interface IInputStream { }
    public interface IOutputStream { }

    internal interface IStreamBacked
    {
        Stream Stream { get; }
    }

    internal class StreamWrapper : IInputStream, IOutputStream, IStreamBacked
    {
        public Stream Stream { get; }
        internal StreamWrapper(Stream stream) { Stream = stream; }
    }

    public sealed class InMemoryRandomAccessStream : IInputStream, IOutputStream, IStreamBacked
    {
        Stream IStreamBacked.Stream => _stream;
        private readonly MemoryStream _stream = new MemoryStream();

        public void Seek(ulong position) => _stream.Seek((long)position, SeekOrigin.Begin);
    }

    public static class RandomAccessStream
    {
        public static IAsyncOperationWithProgress<ulong, ulong> CopyAsync(IInputStream source, IOutputStream destination)
        {
            return new AsyncOperation<ulong, ulong>(Task.Run(() =>
            {
                Stream from = ((IStreamBacked)source).Stream, to = ((IStreamBacked)destination).Stream;
                long start = to.Position;
                from.CopyTo(to);
                to.Flush();
                return (ulong)(to.Position - start);
            }));
        }
    }
}

namespace Windows.Security.Cryptography
{
    internal sealed class Buffer : Windows.Storage.Streams.IBuffer
    {
        internal readonly byte[] Bytes;
        internal Buffer(byte[] bytes) { Bytes = bytes; }
    }

    public static class CryptographicBuffer
    {
        public static Windows.Storage.Streams.IBuffer CreateFromByteArray(byte[] value) => new Buffer((byte[])value.Clone());
    }
}
