/*
 * A dictionary from any object to any object that can also be sent with Netcode for GameObjects.
 * Byte keys go through a shared table of pre-boxed bytes, so the byte overloads and deserialized
 * bytes reuse the same boxed instances. Serializing writes an entry count, then each key and value
 * as a one-byte type tag followed by its payload. Reading clears the table and rebuilds it the
 * same way, and nested tables recurse. Types outside the tagged set travel as a bare zero tag and
 * come back as null.
 */
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;

namespace FenmeVio.UltraGameCore.Addons.GameModes.Master;

[System.Serializable]
public class Hashtable : Dictionary<object, object>, INetworkSerializable
{
    /// <summary>
    /// Holds one boxed object per byte value, 256 in all, filled once by the static constructor, so
    /// any byte indexes it without a range check.
    /// </summary>
    private static readonly object[] boxedByte;

    static Hashtable()
    {
        boxedByte = new object[256];
        for (int i = 0; i < 256; i++)
        {
            boxedByte[i] = (byte)i;
        }
    }

    /// <summary>
    /// The getter returns null for a missing key instead of throwing; the setter adds or
    /// overwrites.
    /// </summary>
    public object this[byte key]
    {
        get
        {
            TryGetValue(boxedByte[key], out var result);
            return result;
        }
        set
        {
            base[boxedByte[key]] = value;
        }
    }

    public static object GetBoxedByte(byte value)
    {
        return boxedByte[value];
    }

    /// <summary>
    /// Like Dictionary.Add, this throws on an existing key, unlike the indexer setter.
    /// </summary>
    public void Add(byte key, object value)
    {
        base.Add(boxedByte[key], value);
    }

    public bool ContainsKey(byte key)
    {
        return base.ContainsKey(boxedByte[key]);
    }

    public void Remove(byte key)
    {
        base.Remove(boxedByte[key]);
    }

    public void NetworkSerialize<T>(BufferSerializer<T> serializer) where T : IReaderWriter
    {
        if (serializer.IsWriter)
        {
            var writer = serializer.GetFastBufferWriter();
            // Layout is an int count, then a key record and a value record per entry; {(byte)1:
            // 2.5f} writes count 1, tag 6 and byte 1, then tag 2 and the float.
            int count = Count;
            writer.WriteValueSafe(ref count);
            foreach (var pair in this)
            {
                WriteObject(writer, pair.Key);
                WriteObject(writer, pair.Value);
            }
        }
        else
        {
            var reader = serializer.GetFastBufferReader();
            int count;
            reader.ReadValueSafe(out count);
            // Clearing first makes a read replace earlier contents instead of merging with them.
            Clear();
            for (int i = 0; i < count; i++)
            {
                var key = ReadObject(reader);
                var value = ReadObject(reader);
                // A key with no known tag reads back as null and is dropped, because a dictionary
                // cannot hold a null key. Its value record has already been consumed, so the
                // stream stays aligned.
                if (key != null)
                {
                    base[key] = value;
                }
            }
        }
    }

    /// <summary>
    /// Each case writes a tag and then the raw fields; the tag numbers and field order must match
    /// ReadObject.
    /// </summary>
    private void WriteObject(FastBufferWriter writer, object obj)
    {
        switch (obj)
        {
            case int i:
                writer.WriteValueSafe((byte)1);
                writer.WriteValueSafe(ref i);
                break;
            case float f:
                writer.WriteValueSafe((byte)2);
                writer.WriteValueSafe(ref f);
                break;
            case string s:
                writer.WriteValueSafe((byte)3);
                writer.WriteValueSafe(s);
                break;
            case Vector3 v3:
                writer.WriteValueSafe((byte)4);
                writer.WriteValueSafe(ref v3.x);
                writer.WriteValueSafe(ref v3.y);
                writer.WriteValueSafe(ref v3.z);
                break;
            case Quaternion quat:
                writer.WriteValueSafe((byte)5);
                writer.WriteValueSafe(ref quat.x);
                writer.WriteValueSafe(ref quat.y);
                writer.WriteValueSafe(ref quat.z);
                writer.WriteValueSafe(ref quat.w);
                break;
            case byte b:
                writer.WriteValueSafe((byte)6);
                writer.WriteValueSafe(ref b);
                break;
            case ulong ul:
                writer.WriteValueSafe((byte)7);
                writer.WriteValueSafe(ref ul);
                break;
            case uint ui:
                writer.WriteValueSafe((byte)8);
                writer.WriteValueSafe(ref ui);
                break;
            case double d:
                writer.WriteValueSafe((byte)9);
                writer.WriteValueSafe(ref d);
                break;
            case Hashtable h:
                writer.WriteValueSafe((byte)10);
                writer.WriteValueSafe(ref h);
                break;
            // Null also lands here, since it matches no type pattern; only the zero tag is
            // written.
            default:
                writer.WriteValueSafe((byte)0);
                break;
        }
    }

    /// <summary>
    /// Reads one tag byte, then exactly the payload that WriteObject wrote for that tag.
    /// </summary>
    private object ReadObject(FastBufferReader reader)
    {
        reader.ReadValueSafe(out byte type);
        switch (type)
        {
            case 1:
                reader.ReadValueSafe(out int i);
                return i;
            case 2:
                reader.ReadValueSafe(out float f);
                return f;
            case 3:
                reader.ReadValueSafe(out string s);
                return s;
            case 4:
                reader.ReadValueSafe(out float vx);
                reader.ReadValueSafe(out float vy);
                reader.ReadValueSafe(out float vz);
                return new Vector3(vx, vy, vz);
            case 5:
                reader.ReadValueSafe(out float qx);
                reader.ReadValueSafe(out float qy);
                reader.ReadValueSafe(out float qz);
                reader.ReadValueSafe(out float qw);
                return new Quaternion(qx, qy, qz, qw);
            case 6:
                reader.ReadValueSafe(out byte b);
                // Returns the shared boxed instance instead of boxing the byte again.
                return boxedByte[b];
            case 7:
                reader.ReadValueSafe(out ulong ul);
                return ul;
            case 8:
                reader.ReadValueSafe(out uint ui);
                return ui;
            case 9:
                reader.ReadValueSafe(out double d);
                return d;
            case 10:
                reader.ReadValueSafe(out Hashtable h);
                return h;
            // Tag 0 and unknown tags read no payload and yield null.
            default:
                return null;
        }
    }
    
    /// <summary>
    /// Keys match by boxed type and value, so Get(1) with an int key does not find an entry added
    /// under byte key 1; a missing key gives null.
    /// </summary>
    public object Get(object key)
    {
        TryGetValue(key, out var result);
        return result;
    }
}
