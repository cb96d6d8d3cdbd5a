/*
 * Decodes an animated PNG in one pass over its chunks. IHDR sizes the canvas and sets the pixel
 * type, PLTE and tRNS fill a palette, and each fcTL opens a frame whose IDAT or fdAT data collects
 * in one stream. The local Finish closes the pending frame when the next fcTL or IEND arrives. It
 * inflates and unfilters that frame's data, draws it onto the shared canvas at the fcTL offset,
 * stores a copy of the canvas with its delay, and then applies the disposal. Any exception from
 * short or malformed data becomes false.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using UnityEngine;

/// <summary>
/// Reads the frames of an animated PNG (8-bit, not interlaced): each frame is the whole
/// canvas after that frame is drawn over what the previous disposal left, bottom row first.
/// A PNG without an acTL chunk is not animated and gives false.
/// </summary>
public static class ApngDecoder
{
    /// <summary>
    /// Each out value stays null or zero unless the result is true.
    /// </summary>
    public static bool TryDecode(byte[] data, out Color32[][] frames, out float[] delays, out int w, out int h)
    {
        frames = null;
        delays = null;
        w = h = 0;
        var images = new List<Color32[]>();
        var times = new List<float>();
        int width = 0, height = 0, type = 0;
        // Palette entries that PLTE never sets stay transparent black (the default Color32).
        var palette = new Color32[256];
        Color32[] canvas = null;
        var animated = false;
        // A value of -1 means no frame is pending yet, so neither Finish nor IDAT collection runs.
        var control = -1; // where the fcTL of the frame being read starts
        var compressed = new MemoryStream();

        void Finish()
        {
            // The fcTL body holds a sequence number at 0, then width, height, x and y at 4, 8, 12
            // and 16, the delay numerator and denominator at 20 and 22, dispose at 24 and blend at
            // 25.
            int fw = BigEndian(data, control + 4), fh = BigEndian(data, control + 8), fx = BigEndian(data, control + 12), fy = BigEndian(data, control + 16);
            var pixels = Unfilter(compressed.ToArray(), fw, fh, type, palette);
            // Dispose ops 1 and 2 go back to the canvas as it was, 1 with the rectangle cleared.
            // Before the first frame it was transparent, so there 2 is 1.
            var previous = (Color32[])canvas.Clone();
            for (var i = 0; i < pixels.Length; i++)
            {
                // Rows are flipped so the bottom row comes first. For example, with height 4, fy
                // 1, fw 2 and i 3, the frame row is 1 and the canvas row is 4-1-1-1 = 1.
                var at = (height - 1 - fy - i / fw) * width + fx + i % fw;
                // Blend op 0 replaces the canvas pixel, and any other value composites over it.
                canvas[at] = data[control + 25] == 0 ? pixels[i] : Over(pixels[i], canvas[at]);
                previous[at] = data[control + 24] == 1 ? default : previous[at];
            }
            images.Add((Color32[])canvas.Clone());
            var den = data[control + 22] << 8 | data[control + 23];
            // A delay of 10/100 gives 0.1 s. A denominator of 0 counts as 100.
            times.Add((data[control + 20] << 8 | data[control + 21]) / (den == 0 ? 100f : den));
            canvas = data[control + 24] == 0 ? canvas : previous;
            compressed.SetLength(0);
        }

        try
        {
            // These are the first four bytes of the PNG signature. unchecked is needed because the
            // constant exceeds int.MaxValue.
            if (BigEndian(data, 0) != unchecked((int)0x89504E47))
            {
                return false;
            }
            // The loop has no end test. It stops only at IEND, or when reading past the array
            // throws and the catch returns false.
            for (var pos = 8; ;)
            {
                var length = BigEndian(data, pos);
                var chunk = Encoding.ASCII.GetString(data, pos + 4, 4);
                var at = pos + 8;
                // This skips the chunk data and its four-byte CRC.
                pos = at + length + 4;
                switch (chunk)
                {
                    case "IHDR":
                        (width, height, type) = (BigEndian(data, at), BigEndian(data, at + 4), data[at + 9]);
                        // The data must have bit depth 8 and interlace 0. Colour types 1, 5 and
                        // anything above 6 are rejected, which leaves 0, 2, 3, 4 and 6.
                        if (data[at + 8] != 8 || data[at + 12] != 0 || type == 1 || type == 5 || type > 6)
                        {
                            return false;
                        }
                        // The canvas starts fully transparent.
                        canvas = new Color32[width * height];
                        break;
                    case "PLTE":
                        for (var i = 0; i < length / 3; i++)
                        {
                            palette[i] = new Color32(data[at + i * 3], data[at + i * 3 + 1], data[at + i * 3 + 2], 255);
                        }
                        break;
                    case "tRNS" when type == 3:
                        for (var i = 0; i < length; i++)
                        {
                            palette[i].a = data[at + i];
                        }
                        break;
                    case "acTL":
                        animated = true;
                        break;
                    case "fcTL":
                        if (control >= 0)
                        {
                            Finish();
                        }
                        control = at;
                        break;
                    // An IDAT before any acTL marks a still PNG.
                    case "IDAT" when !animated:
                        return false;
                    case "IDAT" when control >= 0: // the default image is a frame only after an fcTL
                        compressed.Write(data, at, length);
                        break;
                    case "fdAT":
                        // Each fdAT starts with a four-byte sequence number, which is skipped.
                        compressed.Write(data, at + 4, length - 4);
                        break;
                    // An IEND that arrives with no fcTL seen falls to the next case and gives
                    // false.
                    case "IEND" when control >= 0:
                        Finish();
                        (frames, delays, w, h) = (images.ToArray(), times.ToArray(), width, height);
                        return true;
                    case "IEND":
                        return false;
                }
            }
        }
        catch (Exception)
        {
            return false; // broken data
        }
    }

    private static int BigEndian(byte[] data, int at) => data[at] << 24 | data[at + 1] << 16 | data[at + 2] << 8 | data[at + 3];

    // Inflates a frame (after the two-byte zlib header), undoes the row filters and reads the
    // samples as colours, top row first.
    private static Color32[] Unfilter(byte[] compressed, int width, int height, int type, Color32[] palette)
    {
        var raw = new MemoryStream();
        // All of a frame's chunks form one zlib stream, so they are gathered before inflating.
        // DeflateStream takes raw deflate, hence the skipped header.
        new DeflateStream(new MemoryStream(compressed, 2, compressed.Length - 2), CompressionMode.Decompress).CopyTo(raw);
        var d = raw.ToArray();
        // Bytes per pixel by colour type: grey 1, RGB 3, palette index 1, grey with alpha 2, RGBA
        // 4.
        var bpp = new[] { 1, 0, 3, 1, 2, 0, 4 }[type];
        // Each row starts with its filter byte.
        var stride = width * bpp + 1;
        var pixels = new Color32[width * height];
        for (var y = 0; y < height; y++)
        {
            var row = y * stride + 1;
            var filter = d[row - 1];
            for (var i = row; i < row + stride - 1; i++)
            {
                // a is left, b is above and c is upper-left, each 0 outside the image. Rows are
                // unfiltered in place, so the row above is already restored.
                int a = i - row >= bpp ? d[i - bpp] : 0, b = y > 0 ? d[i - stride] : 0, c = i - row >= bpp && y > 0 ? d[i - bpp - stride] : 0;
                // The byte sum wraps mod 256. An unknown filter throws, which TryDecode turns into
                // false.
                d[i] += (byte)(filter == 0 ? 0 : filter == 1 ? a : filter == 2 ? b : filter == 3 ? (a + b) / 2
                    : filter == 4 ? Paeth(a, b, c) : throw new InvalidDataException());
            }
            for (var x = 0; x < width; x++)
            {
                var p = row + x * bpp;
                pixels[y * width + x] = type == 3 ? palette[d[p]]
                    : type == 0 || type == 4 ? new Color32(d[p], d[p], d[p], type == 4 ? d[p + 1] : (byte)255)
                    : new Color32(d[p], d[p + 1], d[p + 2], type == 6 ? d[p + 3] : (byte)255);
            }
        }
        return pixels;
    }

    private static int Paeth(int a, int b, int c)
    {
        int pa = Math.Abs(b - c), pb = Math.Abs(a - c), pc = Math.Abs(a + b - 2 * c);
        // For a=10, b=20 and c=15, the estimate is 15, giving pa=5, pb=5 and pc=0, so c is chosen.
        // Ties prefer a, then b.
        return pa <= pb && pa <= pc ? a : pb <= pc ? b : c;
    }

    // The frame's pixel alpha-blended over the canvas.
    private static Color32 Over(Color32 s, Color32 d)
    {
        // For s=(255,0,0,128) over an opaque blue d, da=127 and a=255. Red becomes 128 and blue
        // becomes 127.
        var da = d.a * (255 - s.a) / 255f;
        var a = s.a + da;
        byte Mix(byte sc, byte dc) => (byte)((sc * s.a + dc * da) / a + 0.5f);
        // The s.a==0 test also keeps Mix from dividing by a zero alpha when both pixels are
        // transparent.
        return s.a == 0 ? d : new Color32(Mix(s.r, d.r), Mix(s.g, d.g), Mix(s.b, d.b), (byte)(a + 0.5f));
    }
}
