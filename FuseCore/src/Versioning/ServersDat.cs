/*
 * Reads and rewrites Minecraft's server list file, which is NBT and often gzip-compressed. Read
 * sniffs the gzip header, hands the stream to Nbt.Read to parse the root compound into nested
 * dictionaries, lists and arrays, then picks name, ip, hidden and icon out of each row of the
 * servers list. Write goes the other way through Nbt.WriteServers, which emits only the fixed
 * layout of that list, and swaps the result in through a temporary file. Write emits uncompressed
 * NBT; Read accepts both forms.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace Fuse.Core.Versioning;

/// <summary>servers.dat 中的一行快捷服务器记录。</summary>
public sealed record ServerEntry(string Name, string Ip, bool Hidden, string? Icon = null);

/// <summary>按条目顺序读写 Minecraft servers.dat（gzip + NBT 子集）。</summary>
public static class ServersDat
{
    /// <summary>读取启动器/游戏原样写出的 servers.dat。</summary>
    public static List<ServerEntry> Read(string path)
    {
        var list = new List<ServerEntry>();
        if (!File.Exists(path)) return list;

        try
        {
            using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            var buf = new byte[2];
            var n = file.Read(buf, 0, 2);
            // Rewinds after peeking the two gzip magic bytes so the decompressor or NBT reader
            // starts from the first byte.
            file.Position = 0;

            Stream stream = file;
            if (n == 2 && buf[0] == 0x1f && buf[1] == 0x8b)
                stream = new GZipStream(file, CompressionMode.Decompress);

            var root = Nbt.Read(stream) as Dictionary<string, object?>;
            if (root is null) return list;
            // Any other root shape, or a missing or non-list servers tag, yields an empty list
            // rather than an error.
            if (!root.TryGetValue("servers", out var serversValue) || serversValue is not List<object?> servers)
                return list;

            foreach (var item in servers)
            {
                if (item is not Dictionary<string, object?> row) continue;
                var name = row.TryGetValue("name", out var nameTag) ? nameTag as string ?? "" : "";
                var ip = row.TryGetValue("ip", out var ipTag) ? ipTag as string ?? "" : "";
                // Rows without an address are dropped; a missing name becomes empty and a missing
                // icon stays null.
                if (ip.Length == 0) continue;
                // hidden is an NBT byte tag, which the reader returns as sbyte; only a nonzero
                // byte of that type counts as hidden.
                var hidden = row.TryGetValue("hidden", out var hiddenTag) && hiddenTag is sbyte hb && hb != 0;
                var icon = row.TryGetValue("icon", out var iconTag) ? iconTag as string : null;
                list.Add(new ServerEntry(name, ip, hidden, icon));
            }
        }
        catch
        {
            // 损坏或未知结构时返回已读到的部分；调用方据此决定是否写回。
        }

        return list;
    }

    /// <summary>按给定顺序写入 servers.dat。调用方必须基于版本隔离的 data.json 重建完整列表。</summary>
    public static void Write(string path, IReadOnlyList<ServerEntry> servers)
    {
        using var payload = new MemoryStream();
        // The whole payload is built in memory first, so nothing on disk changes if encoding
        // throws.
        Nbt.WriteServers(payload, servers);

        var directory = Path.GetDirectoryName(Path.GetFullPath(path))!;
        Directory.CreateDirectory(directory);
        var temp = path + ".tmp";
        // New content lands in a .tmp file beside the target before the existing file is touched.
        using (var output = File.Create(temp))
            payload.WriteTo(output);

        if (File.Exists(path))
        {
            // 备份只用于审计旧值；写失败不能污染真实 servers.dat。
            try { File.Copy(path, path + ".bak", overwrite: true); } catch (IOException) { }
            // File.Move with two arguments throws when the target exists, so the old file is
            // deleted before the temporary one takes its name.
            File.Delete(path);
        }
        File.Move(temp, path);
    }
}

internal static class Nbt
{
    /// <summary>
    /// A root tag is a type byte, a name and a payload; a root of type 0 returns null without
    /// reading further.
    /// </summary>
    public static object? Read(Stream stream)
    {
        var reader = new Reader(stream);
        var type = reader.ReadByte();
        if (type == 0) return null;
        reader.ReadString(); // root name
        return reader.ReadPayload(type);
    }

    public static void WriteServers(Stream stream, IReadOnlyList<ServerEntry> servers)
    {
        // Layout: unnamed root compound holding a list named servers of compounds (item type 10);
        // each compound ends with its own end byte, then the root gets one.
        WriteTag(stream, 10, "");
        WriteTag(stream, 9, "servers");
        stream.WriteByte(10);
        WriteInt(stream, servers.Count);
        foreach (var server in servers)
        {
            WriteTag(stream, 8, "name");
            WriteString(stream, server.Name ?? "");
            WriteTag(stream, 8, "ip");
            WriteString(stream, server.Ip ?? "");
            // The icon tag is written only when the icon is non-empty, matching Read, which leaves
            // Icon null when the tag is absent.
            if (!string.IsNullOrEmpty(server.Icon))
            {
                WriteTag(stream, 8, "icon");
                WriteString(stream, server.Icon);
            }
            WriteTag(stream, 1, "hidden");
            stream.WriteByte(server.Hidden ? (byte)1 : (byte)0);
            stream.WriteByte(0);
        }
        stream.WriteByte(0);
    }

    private static void WriteTag(Stream stream, byte type, string name)
    {
        stream.WriteByte(type);
        WriteString(stream, name);
    }

    /// <summary>
    /// An NBT string is a big-endian unsigned 16-bit byte count followed by the UTF-8 bytes: "ab"
    /// becomes 00 02 61 62.
    /// </summary>
    private static void WriteString(Stream stream, string value)
    {
        var bytes = Encoding.UTF8.GetBytes(value ?? "");
        stream.WriteByte((byte)(bytes.Length >> 8));
        stream.WriteByte((byte)bytes.Length);
        stream.Write(bytes, 0, bytes.Length);
    }

    /// <summary>
    /// Big-endian, most significant byte first: 258 is written as 00 00 01 02.
    /// </summary>
    private static void WriteInt(Stream stream, int value)
    {
        stream.WriteByte((byte)(value >> 24));
        stream.WriteByte((byte)(value >> 16));
        stream.WriteByte((byte)(value >> 8));
        stream.WriteByte((byte)value);
    }

    /// <summary>
    /// Reads big-endian primitives through a reused 8-byte buffer; each read throws
    /// EndOfStreamException if the stream ends early.
    /// </summary>
    private sealed class Reader
    {
        private readonly Stream _stream;
        private readonly byte[] _buffer = new byte[8];
        public Reader(Stream stream) => _stream = stream;

        public byte ReadByte()
        {
            var b = _stream.ReadByte();
            if (b < 0) throw new EndOfStreamException();
            return (byte)b;
        }

        private void Fill(int count)
        {
            var offset = 0;
            while (offset < count)
            {
                // Stream.Read may return fewer bytes than asked, as a GZipStream often does, so
                // this loops until count bytes have arrived.
                var read = _stream.Read(_buffer, offset, count - offset);
                if (read <= 0) throw new EndOfStreamException();
                offset += read;
            }
        }

        public short ReadShort() { Fill(2); return (short)((_buffer[0] << 8) | _buffer[1]); }
        public int ReadInt() { Fill(4); return (_buffer[0] << 24) | (_buffer[1] << 16) | (_buffer[2] << 8) | _buffer[3]; }
        public long ReadLong()
        {
            Fill(8);
            long value = 0;
            for (var i = 0; i < 8; i++) value = (value << 8) | _buffer[i];
            return value;
        }
        public float ReadFloat()
        {
            Fill(4);
            // The file is big-endian, so on little-endian hosts the bytes are reversed before
            // BitConverter reinterprets them.
            if (BitConverter.IsLittleEndian) Array.Reverse(_buffer, 0, 4);
            return BitConverter.ToSingle(_buffer, 0);
        }
        public double ReadDouble()
        {
            Fill(8);
            if (BitConverter.IsLittleEndian) Array.Reverse(_buffer, 0, 8);
            return BitConverter.ToDouble(_buffer, 0);
        }
        public string ReadString()
        {
            // The length is reinterpreted as unsigned, so prefixes up to 65535 are read correctly.
            var len = (ushort)ReadShort();
            if (len == 0) return "";
            var bytes = new byte[len];
            var offset = 0;
            while (offset < len)
            {
                var read = _stream.Read(bytes, offset, len - offset);
                if (read <= 0) throw new EndOfStreamException();
                offset += read;
            }
            return Encoding.UTF8.GetString(bytes);
        }

        /// <summary>
        /// Maps each NBT tag id to a plain CLR value: integers and floats, byte[] (7), string (8),
        /// List&lt;object?&gt; (9), Dictionary (10), int[] (11), long[] (12).
        /// </summary>
        public object? ReadPayload(byte type)
        {
            switch (type)
            {
                case 1: return (sbyte)ReadByte();
                case 2: return ReadShort();
                case 3: return ReadInt();
                case 4: return ReadLong();
                case 5: return ReadFloat();
                case 6: return ReadDouble();
                case 7:
                    // A negative length is clamped to an empty array.
                    var bytes = new byte[Math.Max(0, ReadInt())];
                    var offset = 0;
                    while (offset < bytes.Length)
                    {
                        var read = _stream.Read(bytes, offset, bytes.Length - offset);
                        if (read <= 0) throw new EndOfStreamException();
                        offset += read;
                    }
                    return bytes;
                case 8: return ReadString();
                case 9:
                {
                    var itemType = ReadByte();
                    var count = ReadInt();
                    // Initial capacity is capped at 4096 so a huge count does not allocate up
                    // front; the loop still reads count items, storing null for item type 0.
                    var list = new List<object?>(Math.Max(0, Math.Min(count, 4096)));
                    for (var i = 0; i < count; i++) list.Add(itemType == 0 ? null : ReadPayload(itemType));
                    return list;
                }
                case 10:
                {
                    // Children are read until an end tag; a repeated name keeps its last value.
                    var dict = new Dictionary<string, object?>(StringComparer.Ordinal);
                    while (true)
                    {
                        var childType = ReadByte();
                        if (childType == 0) break;
                        var childName = ReadString();
                        dict[childName] = ReadPayload(childType);
                    }
                    return dict;
                }
                case 11:
                {
                    var count = ReadInt();
                    var ints = new int[Math.Max(0, count)];
                    for (var i = 0; i < ints.Length; i++) ints[i] = ReadInt();
                    return ints;
                }
                case 12:
                {
                    var count = ReadInt();
                    var longs = new long[Math.Max(0, count)];
                    for (var i = 0; i < longs.Length; i++) longs[i] = ReadLong();
                    return longs;
                }
                default:
                    throw new InvalidDataException("未知 NBT 类型:" + type);
            }
        }
    }
}
