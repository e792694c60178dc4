/*
 * Tests TruevisionTarga with xUnit. Tga builds a small TGA file byte by byte in the temp folder,
 * and Load reads it back. Each test then compares PixelData, BitsPerPixel or a Bitmap against
 * bytes traced by hand. Every file gets a fresh GUID name, so the tests share no files.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Xunit;

public class TruevisionTargaTests
{
    // Writes a TGA file: 18-byte header, image ID, colour map, pixel data.
    static string Tga(int type, int bits, int descriptor, int width, int height, byte[] pixels, byte[] id = null, int mapBits = 0, byte[] map = null)
    {
        id = id ?? new byte[0];
        map = map ?? new byte[0];
        // Bytes per map entry come from (mapBits + 1) / 8, which gives 2 for 15 bits and 3 for 24.
        // A 6-byte map at 24 bits therefore gives 2 entries.
        int mapCount = mapBits == 0 ? 0 : map.Length / ((mapBits + 1) / 8);
        // The 18 header bytes, in order: ID length, colour map type, image type, map start (0),
        // map length, map entry bits, origin x and y (0), width, height, bits per pixel and
        // descriptor. Every 16-bit field is little-endian.
        byte[] header = { (byte)id.Length, (byte)(mapBits == 0 ? 0 : 1), (byte)type, 0, 0, (byte)mapCount, (byte)(mapCount >> 8), (byte)mapBits,
            0, 0, 0, 0, (byte)width, (byte)(width >> 8), (byte)height, (byte)(height >> 8), (byte)bits, (byte)descriptor };
        string path = TempTga();
        using (FileStream stream = File.Create(path))
        {
            // The order matters, because the loader must skip the ID bytes to reach the map and
            // then skip the map to reach the pixels.
            foreach (byte[] part in new[] { header, id, map, pixels })
                stream.Write(part, 0, part.Length);
        }
        return path;
    }

    static string TempTga()
    {
        return Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".tga");
    }

    static TruevisionTarga Load(string path)
    {
        TruevisionTarga targa = new TruevisionTarga();
        targa.Load(path);
        return targa;
    }

    [Fact]
    public void LoadTrueColourRawAndRle()
    {
        // B,G,R(,A) in the file; R,G,B(,A) in PixelData
        Assert.Equal(new byte[] { 3, 2, 1, 3, 2, 1, 6, 5, 4 }, Load(Tga(2, 24, 0, 3, 1, new byte[] { 1, 2, 3, 1, 2, 3, 4, 5, 6 })).PixelData);
        // The byte 0x81 has its high bit set, so it marks a run, and its low seven bits plus one
        // give 2 copies of pixel 1,2,3. The byte 0 marks a raw packet holding the single pixel
        // 4,5,6.
        Assert.Equal(new byte[] { 3, 2, 1, 3, 2, 1, 6, 5, 4 }, Load(Tga(10, 24, 0, 3, 1, new byte[] { 0x81, 1, 2, 3, 0, 4, 5, 6 })).PixelData);
        // Descriptor 8 declares 8 alpha bits, and the alpha byte stays fourth in each pixel.
        Assert.Equal(new byte[] { 3, 2, 1, 9, 6, 5, 4, 8 }, Load(Tga(2, 32, 8, 2, 1, new byte[] { 1, 2, 3, 9, 4, 5, 6, 8 })).PixelData);
        // The byte 0x82 is a run of 3 copies of the same 32-bit pixel.
        TruevisionTarga targa = Load(Tga(10, 32, 8, 3, 1, new byte[] { 0x82, 1, 2, 3, 9 }));
        Assert.Equal(32, targa.BitsPerPixel);
        Assert.Equal(new byte[] { 3, 2, 1, 9, 3, 2, 1, 9, 3, 2, 1, 9 }, targa.PixelData);
        string path = Tga(2, 24, 0, 1, 1, new byte[] { 1, 2, 3 });
        // Load must still succeed while another read handle on the same file stays open.
        using (File.OpenRead(path)) // another program reads the file too
            Assert.Equal(new byte[] { 3, 2, 1 }, Load(path).PixelData);
    }

    [Fact]
    public void LoadOriginsAndImageId()
    {
        // 8 bits without colour map (grey); PixelData holds the bottom row first
        byte[] file = { 1, 2, 3, 4 };
        // The 3-byte image ID is skipped. Descriptor 0 means the file already stores the bottom
        // row first, so the bytes come out unchanged.
        Assert.Equal(new byte[] { 1, 2, 3, 4 }, Load(Tga(1, 8, 0, 2, 2, file, new byte[] { 7, 7, 7 })).PixelData);
        // Descriptor bit 5 means the file stores the top row first, so Load swaps the two rows.
        Assert.Equal(new byte[] { 3, 4, 1, 2 }, Load(Tga(1, 8, 1 << 5, 2, 2, file)).PixelData);
        // Descriptor bit 4 means each row runs right to left, so Load reverses each row.
        Assert.Equal(new byte[] { 2, 1, 4, 3 }, Load(Tga(1, 8, 1 << 4, 2, 2, file)).PixelData);
        Assert.Equal(new byte[] { 4, 3, 2, 1 }, Load(Tga(1, 8, 3 << 4, 2, 2, file)).PixelData);
    }

    [Fact]
    public void LoadColourMap()
    {
        byte[] map = { 10, 20, 30, 40, 50, 60 };
        // Index 1 picks map bytes 40,50,60, stored as B,G,R, which gives 60,50,40. Index 0 gives
        // 30,20,10. BitsPerPixel takes the map entry size of 24.
        TruevisionTarga targa = Load(Tga(1, 8, 0, 2, 1, new byte[] { 1, 0 }, null, 24, map));
        Assert.Equal(24, targa.BitsPerPixel);
        Assert.Equal(new byte[] { 60, 50, 40, 30, 20, 10 }, targa.PixelData);
        // Type 9 packs the indices with run-length coding: a run of two index-1 entries, then a
        // raw packet holding index 0.
        Assert.Equal(new byte[] { 60, 50, 40, 60, 50, 40, 30, 20, 10 }, Load(Tga(9, 8, 0, 3, 1, new byte[] { 0x81, 1, 0, 0 }, null, 24, map)).PixelData);
    }

    [Fact]
    public void Load15BitsAs24()
    {
        // red, green, blue, and 0x1234: 4, 17, 20 of 31
        byte[] words = { 0x00, 0x7C, 0xE0, 0x03, 0x1F, 0x00, 0x34, 0x12 };
        // Each little-endian word holds red in bits 10–14, green in bits 5–9 and blue in bits 0–4.
        // Each 0..31 value is scaled to 0..255, so 31 becomes 255 and 4, 17, 20 become 33, 140,
        // 165.
        byte[] expected = { 255, 0, 0, 0, 255, 0, 0, 0, 255, 33, 140, 165 };
        // Header byte 3 is a raw packet of 4 pixels.
        byte[] rle = Concat(new byte[] { 3 }, words);
        // All three encodings must decode the same way: raw, run-length, and 8-bit indices into a
        // 15-bit colour map.
        foreach (string path in new[] { Tga(2, 15, 0, 4, 1, words), Tga(10, 15, 0, 4, 1, rle), Tga(1, 8, 0, 4, 1, new byte[] { 0, 1, 2, 3 }, null, 15, words) })
        {
            TruevisionTarga targa = Load(path);
            Assert.Equal(24, targa.BitsPerPixel);
            Assert.Equal(expected, targa.PixelData);
        }
    }

    [Fact]
    public void LoadRefusesType3And16Bits()
    {
        // Type 3 and 16-bit true colour are both refused, with InvalidOperationException.
        Assert.Throws<InvalidOperationException>(() => Load(Tga(3, 8, 0, 1, 1, new byte[] { 1 })));
        Assert.Throws<InvalidOperationException>(() => Load(Tga(2, 16, 0, 1, 1, new byte[] { 1, 2 })));
    }

    [Fact]
    public void MakeBitmap()
    {
        // bottom row red, top row blue
        using (Bitmap bitmap = Load(Tga(2, 24, 0, 1, 2, new byte[] { 0, 0, 255, 255, 0, 0 })).MakeBitmap())
        {
            Assert.Equal(PixelFormat.Format24bppRgb, bitmap.PixelFormat);
            Assert.Equal(Color.FromArgb(0, 0, 255), bitmap.GetPixel(0, 0));
            Assert.Equal(Color.FromArgb(255, 0, 0), bitmap.GetPixel(0, 1));
        }
        // Alpha is dropped, so the bitmap is 24-bit with R,G,B = 3,2,1.
        using (Bitmap bitmap = Load(Tga(2, 32, 8, 1, 1, new byte[] { 1, 2, 3, 4 })).MakeBitmap())
        {
            Assert.Equal(PixelFormat.Format24bppRgb, bitmap.PixelFormat);
            Assert.Equal(Color.FromArgb(3, 2, 1), bitmap.GetPixel(0, 0));
        }
        // Grey data becomes an indexed bitmap whose palette entry i is grey i. The second file
        // byte, 200, is the top row.
        using (Bitmap bitmap = Load(Tga(1, 8, 0, 1, 2, new byte[] { 10, 200 })).MakeBitmap())
        {
            Assert.Equal(PixelFormat.Format8bppIndexed, bitmap.PixelFormat);
            Assert.Equal(Color.FromArgb(200, 200, 200), bitmap.GetPixel(0, 0));
            Assert.Equal(Color.FromArgb(10, 10, 10), bitmap.GetPixel(0, 1));
        }
        // An image that was never loaded has no pixels, and MakeBitmap throws
        // ArgumentNullException.
        Assert.Throws<ArgumentNullException>(() => new TruevisionTarga().MakeBitmap());
    }

    [Fact]
    public void FromBitmap()
    {
        // top row red (alpha 100), bottom row blue
        foreach (PixelFormat format in new[] { PixelFormat.Format24bppRgb, PixelFormat.Format32bppRgb, PixelFormat.Format32bppArgb })
        {
            using (Bitmap bitmap = new Bitmap(1, 2, format))
            {
                bitmap.SetPixel(0, 0, Color.FromArgb(100, 255, 0, 0));
                bitmap.SetPixel(0, 1, Color.FromArgb(255, 0, 0, 255));
                // PixelData holds the bottom row first, as R,G,B. Only the Argb format keeps
                // alpha, so red's alpha of 100 survives only there.
                TruevisionTarga targa = TruevisionTarga.FromBitmap(bitmap);
                if (format == PixelFormat.Format32bppArgb)
                    Assert.Equal(new byte[] { 0, 0, 255, 255, 255, 0, 0, 100 }, targa.PixelData);
                else
                    Assert.Equal(new byte[] { 0, 0, 255, 255, 0, 0 }, targa.PixelData);
            }
        }
        using (Bitmap bitmap = new Bitmap(1, 2, PixelFormat.Format8bppIndexed))
        {
            // The indices are written straight into the bitmap memory, with 7 in the top row and 9
            // one stride below.
            BitmapData bits = bitmap.LockBits(new Rectangle(0, 0, 1, 2), ImageLockMode.WriteOnly, bitmap.PixelFormat);
            Marshal.WriteByte(bits.Scan0, 7);
            Marshal.WriteByte(bits.Scan0, bits.Stride, 9);
            bitmap.UnlockBits(bits);
            TruevisionTarga targa = TruevisionTarga.FromBitmap(bitmap);
            Assert.Equal(8, targa.BitsPerPixel);
            Assert.Equal(new byte[] { 9, 7 }, targa.PixelData);
        }
        // A 16-bit 565 bitmap is refused with ArgumentOutOfRangeException.
        Assert.Throws<ArgumentOutOfRangeException>(() => TruevisionTarga.FromBitmap(new Bitmap(1, 1, PixelFormat.Format16bppRgb565)));
    }

    [Fact]
    public void CreateEmptyImage()
    {
        TruevisionTarga targa = new TruevisionTarga();
        foreach (int bits in new[] { 8, 24, 32 })
        {
            targa.CreateEmptyImage(3, 2, bits);
            // Six pixels times 1, 3 or 4 bytes give 6, 18 or 24 bytes.
            Assert.Equal(6 * bits / 8, targa.PixelData.Length);
        }
        Assert.Throws<ArgumentOutOfRangeException>(() => targa.CreateEmptyImage(3, 2, 16));
    }

    [Fact]
    public void SaveAndLoadBack()
    {
        string path = Tga(2, 32, 8, 3, 1, new byte[] { 1, 2, 3, 9, 1, 2, 3, 9, 4, 5, 6, 8 });
        TruevisionTarga targa = Load(path);
        targa.Save();
        // Save writes back to the loaded path, and image type 10 shows that 32-bit data is saved
        // run-length coded.
        Assert.Equal(10, File.ReadAllBytes(path)[2]);
        Assert.Equal(new byte[] { 3, 2, 1, 9, 3, 2, 1, 9, 6, 5, 4, 8 }, Load(path).PixelData);

        targa.CreateEmptyImage(3, 1, 8);
        targa.PixelData[2] = 200;
        string grey = TempTga();
        targa.SaveAs(grey);
        // An 8-bit image is saved as type 9, a run-length colour-mapped file.
        Assert.Equal(9, File.ReadAllBytes(grey)[2]);
        // The grey image loads back as 24-bit, so index 200 becomes 200,200,200.
        Assert.Equal(new byte[] { 0, 0, 0, 0, 0, 0, 200, 200, 200 }, Load(grey).PixelData);

        // An empty path is refused with InvalidOperationException.
        Assert.Throws<InvalidOperationException>(() => targa.SaveAs(""));
    }

    [Fact]
    public void CompressDataRunsAndRawPacketsPerScanline()
    {
        // 24 bits, 3 pixels a row: A A B / B C D
        byte[] a = { 1, 1, 1 }, b = { 2, 2, 2 }, c = { 3, 3, 3 }, d = { 4, 4, 4 };
        byte[] input = Concat(a, a, b, b, c, d);
        byte[] output = new byte[input.Length + 6];
        int size = 0;
        // The arguments are the input, the byte count, the output buffer, the running size, the
        // bits per pixel and the pixels per row. The output buffer gets 6 spare bytes because
        // packet headers add to the length.
        TruevisionTarga.CompressData(input, input.Length, ref output, ref size, 24, 3);
        // Row 1 (A A B) becomes the run 0x81 A followed by the raw packet 0 B. Row 2 (B C D)
        // becomes the raw packet 1 B C followed by 0 D. The two B pixels are never joined, because
        // packets end at each row edge.
        Assert.Equal(Concat(new byte[] { 0x81 }, a, new byte[] { 0 }, b, new byte[] { 1 }, b, c, new byte[] { 0 }, d), output.Take(size).ToArray());
    }

    static byte[] Concat(params byte[][] parts)
    {
        return parts.SelectMany(part => part).ToArray();
    }

    [Fact]
    public void FlipUpDownAndLeftRight()
    {
        TruevisionTarga targa = new TruevisionTarga();
        targa.CreateEmptyImage(2, 2, 8);
        new byte[] { 1, 2, 3, 4 }.CopyTo(targa.PixelData, 0);
        // FlipUpDown swaps whole rows, and FlipLeftRight then reverses the pixels within each row.
        targa.FlipUpDown();
        Assert.Equal(new byte[] { 3, 4, 1, 2 }, targa.PixelData);
        targa.FlipLeftRight();
        Assert.Equal(new byte[] { 4, 3, 2, 1 }, targa.PixelData);
    }

    [Fact]
    public void ConvertToRGBA()
    {
        TruevisionTarga targa = Load(Tga(1, 8, 0, 2, 1, new byte[] { 10, 20 }));
        // With no argument, ConvertToRGBA copies each grey value into R, G and B and sets alpha to
        // 255.
        targa.ConvertToRGBA();
        Assert.Equal(new byte[] { 10, 10, 10, 255, 20, 20, 20, 255 }, targa.PixelData);

        targa = Load(Tga(2, 24, 0, 2, 1, new byte[] { 1, 2, 3, 4, 5, 6 }));
        targa.ConvertToRGBA(128);
        Assert.Equal(32, targa.BitsPerPixel);
        Assert.Equal(new byte[] { 3, 2, 1, 128, 6, 5, 4, 128 }, targa.PixelData);
        // The image is already 32-bit, so the 7 is not applied and the file still holds alpha 128.
        targa.ConvertToRGBA(7);
        string path = TempTga();
        targa.SaveAs(path);
        Assert.Equal(new byte[] { 3, 2, 1, 128, 6, 5, 4, 128 }, Load(path).PixelData);
        // An image that was never loaded is refused with InvalidOperationException.
        Assert.Throws<InvalidOperationException>(() => new TruevisionTarga().ConvertToRGBA());
    }

    [Fact]
    public void DisposeEmptiesTheImage()
    {
        TruevisionTarga targa = Load(Tga(2, 24, 0, 1, 1, new byte[] { 1, 2, 3 }));
        // Dispose clears PixelData and resets Width to 0.
        targa.Dispose();
        Assert.Null(targa.PixelData);
        Assert.Equal(0, targa.Width);
    }
}
