using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

/// <summary>
/// Reads the frames of a GIF87a or GIF89a: each frame is the whole canvas after that image
/// is drawn over what the previous disposal left, bottom row first.
/// </summary>
public static class GifDecoder
{
    public static bool TryDecode(byte[] data, out Color32[][] frames, out float[] delays, out int w, out int h)
    {
        frames = null;
        delays = null;
        w = h = 0;
        if (data.Length < 13 || data[0] != 'G' || data[1] != 'I' || data[2] != 'F')
        {
            return false;
        }
        (w, h) = (Word(data, 6), Word(data, 8));
        var pos = 13;
        var global = ReadTable(data, ref pos, data[10]);
        var canvas = new Color32[w * h];
        var images = new List<Color32[]>();
        var times = new List<float>();
        int transparent = -1, disposal = 0, delay = 0;
        try
        {
            // Extensions and images, up to the trailer or anything else.
            for (int block; (block = data[pos++]) == 0x21 || block == 0x2C;)
            {
                if (block == 0x21)
                {
                    var label = data[pos++];
                    var body = ReadBlocks(data, ref pos);
                    if (label == 0xF9) // graphic control, for the next image
                    {
                        disposal = body[0] >> 2 & 7;
                        delay = Word(body, 1);
                        transparent = (body[0] & 1) != 0 ? body[3] : -1;
                    }
                    continue;
                }

                int x = Word(data, pos), y = Word(data, pos + 2), iw = Word(data, pos + 4), ih = Word(data, pos + 6);
                var packed = data[pos + 8];
                pos += 9;
                var table = ReadTable(data, ref pos, packed) ?? global;
                var indices = Lzw(data[pos++], ReadBlocks(data, ref pos), iw * ih);
                // Interlaced rows come in four passes: every 8th from 0 and from 4, every 4th
                // from 2, every 2nd from 1.
                var rows = Enumerable.Range(0, ih).ToArray();
                if ((packed & 0x40) != 0)
                {
                    rows = new[] { (0, 8), (4, 8), (2, 4), (1, 2) }
                        .SelectMany(p => rows.Where(r => r >= p.Item1 && (r - p.Item1) % p.Item2 == 0)).ToArray();
                }

                // Disposal 2 and 3 go back to the canvas as it was, 2 with the rectangle cleared.
                var previous = (Color32[])canvas.Clone();
                for (var i = 0; i < indices.Length; i++)
                {
                    int cx = x + i % iw, cy = y + rows[i / iw], at = (h - 1 - cy) * w + cx;
                    if (cx < w && cy < h)
                    {
                        previous[at] = disposal == 2 ? default : previous[at];
                        canvas[at] = indices[i] == transparent ? canvas[at] : table[indices[i]];
                    }
                }
                images.Add((Color32[])canvas.Clone());
                times.Add(delay / 100f);
                canvas = disposal == 2 || disposal == 3 ? previous : canvas;
                (transparent, disposal, delay) = (-1, 0, 0);
            }
        }
        catch (Exception)
        {
            // The data ended early: the frames finished before it stay.
        }
        (frames, delays) = images.Count > 0 ? (images.ToArray(), times.ToArray()) : (null, null);
        return frames != null;
    }

    private static int Word(byte[] data, int at) => data[at] | data[at + 1] << 8;

    private static Color32[] ReadTable(byte[] data, ref int pos, byte packed)
    {
        var table = (packed & 0x80) != 0 ? new Color32[2 << (packed & 7)] : null;
        for (var i = 0; i < table?.Length; i++, pos += 3)
        {
            table[i] = new Color32(data[pos], data[pos + 1], data[pos + 2], 255);
        }
        return table;
    }

    // Sub-blocks: a length byte and that many bytes, until a length of 0.
    private static byte[] ReadBlocks(byte[] data, ref int pos)
    {
        var blocks = new MemoryStream();
        for (int n; (n = data[pos++]) > 0; pos += n)
        {
            blocks.Write(data, pos, n);
        }
        return blocks.ToArray();
    }

    // LZW with codes packed from the low bit, growing from minCodeSize + 1 to 12 bits.
    private static byte[] Lzw(int minCodeSize, byte[] data, int count)
    {
        var output = new byte[count];
        var prefix = new int[4096];
        var suffix = new byte[4096];
        var stack = new byte[4097];
        var clear = 1 << minCodeSize;
        int size = minCodeSize + 1, next = clear + 2, old = -1, first = 0, n = 0, bits = 0, buffer = 0;
        foreach (var b in data)
        {
            for (buffer |= b << bits, bits += 8; bits >= size && n < count;)
            {
                var code = buffer & (1 << size) - 1;
                buffer >>= size;
                bits -= size;
                if (code == clear)
                {
                    (size, next, old) = (minCodeSize + 1, clear + 2, -1);
                    continue;
                }
                if (code == clear + 1)
                {
                    return output;
                }
                // A code not yet defined is the previous string and its first byte.
                var top = 0;
                var c = code < next ? code : old;
                if (code >= next)
                {
                    stack[top++] = (byte)first;
                }
                for (; c >= clear; c = prefix[c])
                {
                    stack[top++] = suffix[c];
                }
                stack[top++] = (byte)(first = c);
                while (top > 0 && n < count)
                {
                    output[n++] = stack[--top];
                }
                if (old >= 0 && next < 4096)
                {
                    prefix[next] = old;
                    suffix[next++] = (byte)first;
                    size += next == 1 << size && size < 12 ? 1 : 0;
                }
                old = code;
            }
        }
        return output;
    }
}
