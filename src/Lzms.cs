/*
 * Compresses and decompresses byte arrays with the LZMS algorithm through the Windows Compression
 * API in cabinet.dll, and packs a directory tree into one flat byte array. Pack puts the original
 * length in front of the compressed bytes, and Unpack reads that length to size its output buffer.
 * Unbundle reads back exactly the layout Bundle writes. A payload is built with Bundle then Pack,
 * and restored with Unpack then Unbundle as (relative path, contents) pairs. Each native handle is
 * closed in a finally block, even when the call throws.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Text;
using System.Runtime.InteropServices;

// LZMS codec via Windows Cabinet API (cabinet.dll).
public static class Lzms
{
    /// <summary>
    /// Algorithm identifier passed to CreateCompressor and CreateDecompressor to select LZMS.
    /// </summary>
    const uint LZMS = 5;

    /// <summary>
    /// SetLastError lets Marshal.GetLastWin32Error report why a call returned false. Passing
    /// IntPtr.Zero as the second argument uses the default allocation routines.
    /// </summary>
    [DllImport("cabinet.dll", SetLastError = true)] static extern bool CreateCompressor(uint alg, IntPtr a, out IntPtr h);
    [DllImport("cabinet.dll", SetLastError = true)] static extern bool Compress(IntPtr h, byte[] s, UIntPtr sl, byte[] d, UIntPtr dl, out UIntPtr o);
    [DllImport("cabinet.dll")] static extern bool CloseCompressor(IntPtr h);
    [DllImport("cabinet.dll", SetLastError = true)] static extern bool CreateDecompressor(uint alg, IntPtr a, out IntPtr h);
    [DllImport("cabinet.dll", SetLastError = true)] static extern bool Decompress(IntPtr h, byte[] s, UIntPtr sl, byte[] d, UIntPtr dl, out UIntPtr o);
    [DllImport("cabinet.dll")] static extern bool CloseDecompressor(IntPtr h);

    public static byte[] Pack(byte[] data)
    {
        IntPtr c;
        if (!CreateCompressor(LZMS, IntPtr.Zero, out c)) throw new Exception("compressor " + Marshal.GetLastWin32Error());
        try
        {
            // The output buffer is 64 KiB larger than the input, leaving room for data that does
            // not shrink. For example, 1,000,000 input bytes get a 1,065,536-byte buffer.
            var outb = new byte[data.Length + 65536];
            UIntPtr ol;
            if (!Compress(c, data, (UIntPtr)data.Length, outb, (UIntPtr)outb.Length, out ol))
                throw new Exception("compress " + Marshal.GetLastWin32Error());
            // Result layout is a 4-byte original length in BitConverter's byte order, then the
            // compressed bytes. For example, 1,000 bytes that compress to 300 give a 304-byte
            // result.
            var result = new byte[(int)ol + 4];
            Buffer.BlockCopy(BitConverter.GetBytes(data.Length), 0, result, 0, 4); // decompressed size
            Buffer.BlockCopy(outb, 0, result, 4, (int)ol);
            return result;
        }
        finally { CloseCompressor(c); }
    }

    public static byte[] Unpack(byte[] packed)
    {
        // Reads the length header written by Pack, then copies everything after it as the
        // compressed stream.
        int size = BitConverter.ToInt32(packed, 0);
        var src = new byte[packed.Length - 4];
        Buffer.BlockCopy(packed, 4, src, 0, src.Length);
        IntPtr d;
        if (!CreateDecompressor(LZMS, IntPtr.Zero, out d)) throw new Exception("decompressor " + Marshal.GetLastWin32Error());
        try
        {
            // The output buffer is sized exactly from the header, so Decompress is given no spare
            // room.
            var o = new byte[size];
            UIntPtr ol;
            if (!Decompress(d, src, (UIntPtr)src.Length, o, (UIntPtr)size, out ol))
                throw new Exception("decompress " + Marshal.GetLastWin32Error());
            return o;
        }
        finally { CloseDecompressor(d); }
    }

    // ---- bundle helpers: simple length-prefixed container ----
    public static byte[] Bundle(string root)
    {
        // Layout is an int32 file count, then for each file a uint16 name length, the UTF-8 name
        // bytes, an int32 data length and the data.
        var ms = new MemoryStream();
        var bw = new BinaryWriter(ms);
        var files = Directory.GetFiles(root, "*", SearchOption.AllDirectories);
        bw.Write(files.Length);
        foreach (var f in files)
        {
            // Makes the path relative to root. For example, root C:\mod and file
            // C:\mod\Content\a.pak give Content\a.pak.
            var rel = f.Substring(root.Length).TrimStart('\\');
            var nb = Encoding.UTF8.GetBytes(rel);
            bw.Write((ushort)nb.Length); bw.Write(nb);
            var data = File.ReadAllBytes(f);
            bw.Write(data.Length); bw.Write(data);
        }
        return ms.ToArray();
    }

    public static List<KeyValuePair<string, byte[]>> Unbundle(byte[] d)
    {
        var list = new List<KeyValuePair<string, byte[]>>();
        var br = new BinaryReader(new MemoryStream(d));
        // The count read here drives the loop, which reads fields in the same order Bundle wrote
        // them.
        int n = br.ReadInt32();
        for (int i = 0; i < n; i++)
        {
            // The inner ReadUInt16 runs first and gives the number of name bytes to read.
            var name = Encoding.UTF8.GetString(br.ReadBytes(br.ReadUInt16()));
            int len = br.ReadInt32();
            list.Add(new KeyValuePair<string, byte[]>(name, br.ReadBytes(len)));
        }
        return list;
    }
}
