// Stand-in for Netcode for GameObjects' serialization: INetworkSerializable, BufferSerializer and
// FastBufferWriter/Reader over a plain byte stream.
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Unity.Collections;
using UnityEngine;

namespace Unity.Netcode
{
    public interface INetworkSerializable
    {
        void NetworkSerialize<T>(BufferSerializer<T> serializer) where T : IReaderWriter;
    }

    /// <summary>Marks an unmanaged struct that is sent as its raw bytes.</summary>
    public interface INetworkSerializeByMemcpy { }

    public interface IReaderWriter
    {
        bool IsReader { get; }
        bool IsWriter { get; }
        FastBufferReader GetFastBufferReader();
        FastBufferWriter GetFastBufferWriter();
    }

    public struct BufferSerializerWriter : IReaderWriter
    {
        readonly FastBufferWriter writer;
        public BufferSerializerWriter(FastBufferWriter writer) { this.writer = writer; }
        public bool IsReader => false;
        public bool IsWriter => true;
        public FastBufferReader GetFastBufferReader() => throw new InvalidOperationException("Cannot retrieve a FastBufferReader from a serializer where IsReader = false");
        public FastBufferWriter GetFastBufferWriter() => writer;
    }

    public struct BufferSerializerReader : IReaderWriter
    {
        readonly FastBufferReader reader;
        public BufferSerializerReader(FastBufferReader reader) { this.reader = reader; }
        public bool IsReader => true;
        public bool IsWriter => false;
        public FastBufferReader GetFastBufferReader() => reader;
        public FastBufferWriter GetFastBufferWriter() => throw new InvalidOperationException("Cannot retrieve a FastBufferWriter from a serializer where IsWriter = false");
    }

    public struct ForPrimitives { }
    public struct ForStructs { }
    public struct ForNetworkSerializable { }

    public readonly struct BufferSerializer<TReaderWriter> where TReaderWriter : IReaderWriter
    {
        readonly TReaderWriter impl;
        public BufferSerializer(TReaderWriter implementation) { impl = implementation; }
        public bool IsReader => impl.IsReader;
        public bool IsWriter => impl.IsWriter;
        public FastBufferReader GetFastBufferReader() => impl.GetFastBufferReader();
        public FastBufferWriter GetFastBufferWriter() => impl.GetFastBufferWriter();

        public void SerializeValue<T>(ref T value, ForPrimitives unused = default) where T : unmanaged, IComparable, IConvertible, IComparable<T>, IEquatable<T>
        {
            if (IsWriter) GetFastBufferWriter().WriteValueSafe(value); else GetFastBufferReader().ReadValueSafe(out value);
        }
        public void SerializeValue<T>(ref T value, ForStructs unused = default) where T : unmanaged, INetworkSerializeByMemcpy
        {
            if (IsWriter) GetFastBufferWriter().WriteValueSafe(value); else GetFastBufferReader().ReadValueSafe(out value);
        }
        public void SerializeValue<T>(ref T value, ForNetworkSerializable unused = default) where T : INetworkSerializable, new()
        {
            if (IsWriter) GetFastBufferWriter().WriteValueSafe(value); else GetFastBufferReader().ReadValueSafe(out value);
        }
        public void SerializeValue<T>(ref T[] value, ForStructs unused = default) where T : unmanaged, INetworkSerializeByMemcpy
        {
            if (IsWriter) GetFastBufferWriter().WriteValueSafe(value); else GetFastBufferReader().ReadValueSafe(out value);
        }
        public void SerializeValue<T>(ref T[] value, ForNetworkSerializable unused = default) where T : INetworkSerializable, new()
        {
            if (IsWriter) GetFastBufferWriter().WriteValueSafe(value); else GetFastBufferReader().ReadValueSafe(out value);
        }
        public void SerializeValue(ref string value, bool oneByteChars = false)
        {
            if (IsWriter) GetFastBufferWriter().WriteValueSafe(value); else GetFastBufferReader().ReadValueSafe(out value);
        }
        public void SerializeValue(ref Vector3 value) { if (IsWriter) GetFastBufferWriter().WriteValueSafe(value); else GetFastBufferReader().ReadValueSafe(out value); }
        public void SerializeValue(ref Quaternion value) { if (IsWriter) GetFastBufferWriter().WriteValueSafe(value); else GetFastBufferReader().ReadValueSafe(out value); }
        public void SerializeValue(ref Color value) { if (IsWriter) GetFastBufferWriter().WriteValueSafe(value); else GetFastBufferReader().ReadValueSafe(out value); }
    }

    public struct FastBufferWriter : IDisposable
    {
        readonly MemoryStream stream;
        readonly int maxSize;

        public FastBufferWriter(int size, Allocator allocator, int maxSize = -1)
        {
            stream = new MemoryStream(size);
            this.maxSize = maxSize < size ? size : maxSize;
        }

        public int Length => (int)stream.Length;
        public byte[] ToArray() => stream.ToArray();
        /// <summary>
        /// Does nothing, so this writer's stream still works after Dispose, unlike the library's
        /// writer, which frees its native buffer and must not be used afterwards.
        /// </summary>
        public void Dispose() { }

        void Raw<T>(in T value) where T : unmanaged
        {
            ReadOnlySpan<byte> bytes = MemoryMarshal.AsBytes(MemoryMarshal.CreateReadOnlySpan(ref Unsafe.AsRef(in value), 1));
            if (stream.Position + bytes.Length > maxSize) throw new OverflowException("Writing past the end of the buffer");
            stream.Write(bytes);
        }

        public void WriteValueSafe<T>(in T value, ForPrimitives unused = default) where T : unmanaged, IComparable, IConvertible, IComparable<T>, IEquatable<T> => Raw(value);
        public void WriteValueSafe<T>(in T value, ForStructs unused = default) where T : unmanaged, INetworkSerializeByMemcpy => Raw(value);
        public void WriteValueSafe(in Vector3 value) => Raw(value);
        public void WriteValueSafe(in Quaternion value) => Raw(value);
        public void WriteValueSafe(in Color value) => Raw(value);
        /// <summary>
        /// oneByteChars is ignored: the length goes out as an int and each char as two bytes, and
        /// ReadValueSafe(out string) reads it back the same way. The library writes one byte per
        /// char when oneByteChars is true, so such strings here do not match its byte layout.
        /// </summary>
        public void WriteValueSafe(string s, bool oneByteChars = false)
        {
            Raw(s.Length);
            foreach (char c in s) Raw(c);
        }
        public void WriteValueSafe<T>(in T value, ForNetworkSerializable unused = default) where T : INetworkSerializable
            => value.NetworkSerialize(new BufferSerializer<BufferSerializerWriter>(new BufferSerializerWriter(this)));
        public void WriteValueSafe<T>(T[] value, ForStructs unused = default) where T : unmanaged, INetworkSerializeByMemcpy
        {
            Raw(value.Length);
            foreach (T item in value) Raw(item);
        }
        public void WriteValueSafe<T>(T[] value, ForNetworkSerializable unused = default) where T : INetworkSerializable
        {
            Raw(value.Length);
            foreach (T item in value) WriteValueSafe(item);
        }
    }

    public struct FastBufferReader : IDisposable
    {
        readonly byte[] buffer;
        readonly int[] position;

        public FastBufferReader(byte[] buffer, Allocator allocator, int length = -1, int offset = 0)
        {
            this.buffer = new byte[length < 0 ? buffer.Length - offset : length];
            Array.Copy(buffer, offset, this.buffer, 0, this.buffer.Length);
            position = new int[1];
        }
        public FastBufferReader(FastBufferWriter writer, Allocator allocator, int length = -1, int offset = 0)
            : this(writer.ToArray(), allocator, length, offset) { }

        public int Length => buffer.Length;
        public void Dispose() { }

        T Raw<T>() where T : unmanaged
        {
            int size = Unsafe.SizeOf<T>();
            if (position[0] + size > buffer.Length) throw new OverflowException("Reading past the end of the buffer");
            T value = MemoryMarshal.Read<T>(new ReadOnlySpan<byte>(buffer, position[0], size));
            position[0] += size;
            return value;
        }

        public void ReadValueSafe<T>(out T value, ForPrimitives unused = default) where T : unmanaged, IComparable, IConvertible, IComparable<T>, IEquatable<T> => value = Raw<T>();
        public void ReadValueSafe<T>(out T value, ForStructs unused = default) where T : unmanaged, INetworkSerializeByMemcpy => value = Raw<T>();
        public void ReadValueSafe(out Vector3 value) => value = Raw<Vector3>();
        public void ReadValueSafe(out Quaternion value) => value = Raw<Quaternion>();
        public void ReadValueSafe(out Color value) => value = Raw<Color>();
        public void ReadValueSafe(out string s, bool oneByteChars = false)
        {
            char[] chars = new char[Raw<int>()];
            for (int i = 0; i < chars.Length; i++) chars[i] = Raw<char>();
            s = new string(chars);
        }
        public void ReadValueSafe<T>(out T value, ForNetworkSerializable unused = default) where T : INetworkSerializable, new()
        {
            value = new T();
            value.NetworkSerialize(new BufferSerializer<BufferSerializerReader>(new BufferSerializerReader(this)));
        }
        public void ReadValueSafe<T>(out T[] value, ForStructs unused = default) where T : unmanaged, INetworkSerializeByMemcpy
        {
            value = new T[Raw<int>()];
            for (int i = 0; i < value.Length; i++) value[i] = Raw<T>();
        }
        public void ReadValueSafe<T>(out T[] value, ForNetworkSerializable unused = default) where T : INetworkSerializable, new()
        {
            value = new T[Raw<int>()];
            for (int i = 0; i < value.Length; i++) ReadValueSafe(out value[i]);
        }
    }
}
