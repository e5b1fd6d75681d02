// Stand-in for Unity.Netcode (network layer): named messages and the byte buffers they carry.
#nullable disable
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Unity.Collections;

namespace Unity.Collections
{
    public enum Allocator { Invalid, None, Temp, TempJob, Persistent }
}

namespace Unity.Netcode
{
    public enum NetworkDelivery { Unreliable, UnreliableSequenced, Reliable, ReliableSequenced, ReliableFragmentedSequenced }

    /// <summary>
    /// Named messages in one process: there is no transport. A message sent to this manager's own client id goes
    /// to its own handler; one sent to another client goes to the manager the host put in Peers under that id
    /// (dropped when there is none), always with the sending manager's LocalClientId as the sender and a new
    /// reader over a copy of the written bytes. Unknown names are dropped.
    /// </summary>
    public class CustomMessagingManager
    {
        public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);
        /// <summary>The other peers reachable in this process, by client id.</summary>
        public static readonly Dictionary<ulong, CustomMessagingManager> Peers = new();
        readonly Dictionary<string, HandleNamedMessageDelegate> handlers = new();
        internal NetworkManager Manager;

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback) => handlers[name] = callback;
        public void UnregisterNamedMessageHandler(string name) => handlers.Remove(name);

        public void SendNamedMessage(string messageName, ulong clientId, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
        {
            ulong sender = Manager != null ? Manager.LocalClientId : NetworkManager.ServerClientId;
            var target = clientId == sender ? this : Peers.TryGetValue(clientId, out var peer) ? peer : null;
            if (target == null || !target.handlers.TryGetValue(messageName, out var handler)) return;
            using var reader = new FastBufferReader(messageStream, Allocator.Temp);
            handler(sender, reader);
        }

        public void SendNamedMessage(string messageName, IReadOnlyList<ulong> clientIds, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
        {
            foreach (ulong id in clientIds) SendNamedMessage(messageName, id, messageStream, networkDelivery);
        }
    }

    /// <summary>Writes values as their little-endian bytes; grows up to maxSize (at least the initial size).</summary>
    public sealed class FastBufferWriter : IDisposable
    {
        byte[] buffer;
        public int Position { get; private set; }
        public int Length { get; private set; }
        public int Capacity => buffer.Length;
        public int MaxCapacity { get; }

        public FastBufferWriter(int size, Allocator allocator, int maxSize = -1)
        {
            buffer = new byte[size]; MaxCapacity = Math.Max(size, maxSize);
        }

        /// <summary>Makes room for the bytes; false when they would pass MaxCapacity.</summary>
        public bool TryBeginWrite(int bytes)
        {
            int need = Position + bytes;
            if (need > MaxCapacity) return false;
            if (need > buffer.Length) Array.Resize(ref buffer, Math.Min(MaxCapacity, Math.Max(need, buffer.Length * 2)));
            return true;
        }

        public void WriteValueSafe<T>(in T value) where T : unmanaged
        {
            Span<byte> bytes = stackalloc byte[Unsafe.SizeOf<T>()];
            MemoryMarshal.Write(bytes, in value);
            if (!BitConverter.IsLittleEndian) bytes.Reverse();
            Put(bytes);
        }

        public void WriteBytesSafe(byte[] value, int size = -1, int offset = 0) =>
            Put(value.AsSpan(offset, size < 0 ? value.Length - offset : size));

        void Put(ReadOnlySpan<byte> bytes)
        {
            if (!TryBeginWrite(bytes.Length)) throw new OverflowException("Writing past the end of the buffer");
            bytes.CopyTo(buffer.AsSpan(Position));
            Position += bytes.Length; Length = Math.Max(Length, Position);
        }

        public byte[] ToArray() => buffer.AsSpan(0, Length).ToArray();
        public void Dispose() { }
    }

    /// <summary>Reads back what a FastBufferWriter wrote, from a copy of its bytes.</summary>
    public sealed class FastBufferReader : IDisposable
    {
        readonly byte[] buffer;
        public int Position { get; private set; }
        public int Length => buffer.Length;

        public FastBufferReader(FastBufferWriter writer, Allocator allocator, int length = -1, int offset = 0)
            : this(writer.ToArray(), allocator, length, offset) { }
        public FastBufferReader(byte[] buffer, Allocator allocator, int length = -1, int offset = 0)
        {
            this.buffer = buffer.AsSpan(offset, length < 0 ? buffer.Length - offset : length).ToArray();
        }

        public bool TryBeginRead(int bytes) => bytes >= 0 && Position + bytes <= Length;

        public void ReadValueSafe<T>(out T value) where T : unmanaged
        {
            int size = Unsafe.SizeOf<T>();
            if (!TryBeginRead(size)) throw new OverflowException("Reading past the end of the buffer");
            Span<byte> bytes = stackalloc byte[size];
            buffer.AsSpan(Position, size).CopyTo(bytes);
            if (!BitConverter.IsLittleEndian) bytes.Reverse();
            value = MemoryMarshal.Read<T>(bytes);
            Position += size;
        }

        public void ReadBytes(ref byte[] value, int size, int offset = 0)
        {
            if (!TryBeginRead(size)) throw new OverflowException("Reading past the end of the buffer");
            value ??= new byte[size + offset];
            buffer.AsSpan(Position, size).CopyTo(value.AsSpan(offset));
            Position += size;
        }

        public void Dispose() { }
    }
}
