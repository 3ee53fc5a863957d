// Stand-in for the Windows Runtime's Windows.Foundation types and the .NET bridge extensions
// (AsTask, GetAwaiter, stream and buffer conversions): async operations are plain Tasks here.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Storage;
using Windows.Storage.Streams;

namespace Windows.Foundation
{
    /// <summary>
    /// These interfaces have no members here, so Status, Cancel, GetResults and the Completed
    /// handler are reachable only by way of AsTask.
    /// </summary>
    public interface IAsyncAction { }
    public interface IAsyncOperation<TResult> { }
    public interface IAsyncOperationWithProgress<TResult, TProgress> { }

    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);

    internal sealed class AsyncAction : IAsyncAction
    {
        internal readonly Task Task;
        internal AsyncAction(Task task) { Task = task; }
        internal static IAsyncAction Run(Action action) => new AsyncAction(Task.Run(action));
    }

    internal sealed class AsyncOperation<TResult, TProgress> : IAsyncOperation<TResult>, IAsyncOperationWithProgress<TResult, TProgress>
    {
        internal readonly Task<TResult> Task;
        internal AsyncOperation(Task<TResult> task) { Task = task; }
    }

    internal static class AsyncOperation
    {
        internal static AsyncOperation<T, T> Run<T>(Func<T> func) => new AsyncOperation<T, T>(Task.Run(func));
    }
}

namespace Windows.Foundation.Collections
{
    public interface IObservableMap<K, V>
    {
        V this[K key] { get; set; }
    }

    public interface IPropertySet : IObservableMap<string, object> { }

    /// <summary>The request and reply dictionary; DataContractSerializer writes it as a dictionary.</summary>
    [CollectionDataContract(Name = "ValueSet", ItemName = "Item", KeyName = "Key", ValueName = "Value")]
    public sealed class ValueSet : Dictionary<string, object>, IPropertySet
    {
    }
}

namespace Windows.Foundation.Metadata
{
    public static class ApiInformation
    {
        // No Windows API contract exists on this machine.
        public static bool IsApiContractPresent(string contractName, ushort majorVersion, ushort minorVersion) => false;
    }
}

namespace System
{
    public static class WindowsRuntimeSystemExtensions
    {
        /// <summary>
        /// Only operations made by this stub's AsyncAction or AsyncOperation can be converted,
        /// whereas the real AsTask takes any implementation; any other implementation fails the
        /// cast with an InvalidCastException.
        /// </summary>
        public static Task AsTask(this IAsyncAction source) => ((AsyncAction)source).Task;
        public static Task<TResult> AsTask<TResult>(this IAsyncOperation<TResult> source) => ((AsyncOperation<TResult, TResult>)source).Task;
        public static Task<TResult> AsTask<TResult, TProgress>(this IAsyncOperationWithProgress<TResult, TProgress> source) => ((AsyncOperation<TResult, TProgress>)source).Task;
        public static TaskAwaiter GetAwaiter(this IAsyncAction source) => source.AsTask().GetAwaiter();
        public static TaskAwaiter<TResult> GetAwaiter<TResult>(this IAsyncOperation<TResult> source) => source.AsTask().GetAwaiter();
    }
}

namespace System.IO
{
    public static class WindowsRuntimeStorageExtensions
    {
        public static Task<Stream> OpenStreamForReadAsync(this IStorageFile windowsRuntimeFile) =>
            Task.FromResult<Stream>(File.OpenRead(windowsRuntimeFile.Path));
    }

    public static class WindowsRuntimeStreamExtensions
    {
        // Buffered (16 KiB) as Windows' adapter is: what is written reaches the stream when flushed.
        public static Stream AsStreamForWrite(this IOutputStream windowsRuntimeStream) => new BufferedStream(((IStreamBacked)windowsRuntimeStream).Stream, 16384);
        public static IInputStream AsInputStream(this Stream stream) => new StreamWrapper(stream);
    }
}

namespace System.Runtime.InteropServices.WindowsRuntime
{
    public static class WindowsRuntimeBufferExtensions
    {
        public static byte[] ToArray(this IBuffer source) => (byte[])((global::Windows.Security.Cryptography.Buffer)source).Bytes.Clone();
    }
}
