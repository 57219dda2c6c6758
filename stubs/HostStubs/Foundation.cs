// Stands in for the Windows Runtime base types the program calls: Windows.Foundation (IAsyncOperation,
// TypedEventHandler), Windows.Storage.Streams (IBuffer, DataReader, DataWriter) and AsTask from
// System.Runtime.WindowsRuntime.dll. Only the members called by src/ exist.
using System;
using System.Threading.Tasks;
using Windows.Foundation;

namespace Windows.Foundation
{
    /// <summary>
    /// Declares no members, unlike the real interface, which has Completed and GetResults; here it
    /// can only be passed to AsTask.
    /// </summary>
    public interface IAsyncOperation<TResult>
    {
    }

    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);
}

namespace HostStubs
{
    internal sealed class AsyncOperation<TResult> : IAsyncOperation<TResult>
    {
        public readonly Task<TResult> Task;

        public AsyncOperation(Task<TResult> task)
        {
            Task = task;
        }
    }

    internal static class Async
    {
        /// <summary>Runs the work on the thread pool; an exception surfaces when the caller waits.</summary>
        public static IAsyncOperation<T> Run<T>(Func<T> work)
        {
            return new AsyncOperation<T>(Task.Run(work));
        }
    }
}

namespace System
{
    public static class WindowsRuntimeSystemExtensions
    {
        public static Task<TResult> AsTask<TResult>(this IAsyncOperation<TResult> source)
        {
            if (source == null) throw new ArgumentNullException("source");
            // Only operations made by HostStubs.Async.Run convert here; any other IAsyncOperation
            // implementation throws InvalidCastException, whereas the real AsTask accepts any
            // implementation.
            return ((HostStubs.AsyncOperation<TResult>)source).Task;
        }
    }
}

namespace System.Runtime.InteropServices.WindowsRuntime
{
    // The namespace exists so that `using System.Runtime.InteropServices.WindowsRuntime;` compiles;
    // nothing from it is called.
    internal static class NamespacePlaceholder
    {
    }
}

namespace Windows.Storage.Streams
{
    public interface IBuffer
    {
        uint Length { get; }
    }

    internal sealed class ByteBuffer : IBuffer
    {
        public readonly byte[] Bytes;

        public ByteBuffer(byte[] bytes)
        {
            Bytes = bytes;
        }

        public uint Length
        {
            get { return (uint)Bytes.Length; }
        }
    }

    public sealed class DataReader
    {
        private readonly byte[] _bytes;
        private int _position;

        private DataReader(byte[] bytes)
        {
            _bytes = bytes;
        }

        public static DataReader FromBuffer(IBuffer buffer)
        {
            if (buffer == null) throw new ArgumentNullException("buffer");
            return new DataReader(((ByteBuffer)buffer).Bytes);
        }

        public byte ReadByte()
        {
            if (_position >= _bytes.Length) throw new InvalidOperationException("The operation attempted to access data outside the valid range");
            return _bytes[_position++];
        }

        public void ReadBytes(byte[] value)
        {
            for (int i = 0; i < value.Length; i++) value[i] = ReadByte();
        }
    }

    public sealed class DataWriter
    {
        private readonly System.Collections.Generic.List<byte> _bytes = new System.Collections.Generic.List<byte>();

        public void WriteBytes(byte[] value)
        {
            _bytes.AddRange(value);
        }

        public IBuffer DetachBuffer()
        {
            IBuffer buffer = new ByteBuffer(_bytes.ToArray());
            _bytes.Clear();
            return buffer;
        }
    }
}
