/*
 * Holds one TGA image in memory as a flat byte array and moves it between .tga files and GDI+
 * bitmaps. Load reads the 18-byte header, skips the image ID, reads raw or run-length pixel data,
 * then expands palettes, widens 15-bit pixels, swaps channels and applies the descriptor flips, so
 * that afterwards rows run bottom-to-top and left-to-right, in R,G,B(,A) order or as 8-bit gray
 * levels. MakeBitmap and FromBitmap convert between that layout and top-down BGR bitmap memory,
 * flipping the rows around the copy. SaveAs swaps the channels back to file order for the write,
 * run-length encodes through CompressData and writes the header, an optional gray palette and the
 * pixels. width, height, bitsPerPixel and data must agree, since SizeInBytes, BytesPerRow and
 * every loop take their ranges from them.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace System.Drawing
{
    public partial class TruevisionTarga : IDisposable
    {
        /// <summary>
        /// Path used by Save. Load sets it, and so does the FileName setter, which does not load
        /// anything.
        /// </summary>
        string fileName;

        /// <summary>
        /// Pixel bytes with no row padding, PixelCount * BytesPerPixel long. Outside of loading and
        /// saving the rows run from bottom to top and the channels are in R,G,B(,A) order.
        /// </summary>
        byte[] data;
        /// <summary>
        /// Raw color map bytes as read from the file. LoadTGA fills it and ConvertPalette clears
        /// it, so it is only non-null between those two steps. SaveTGA refuses to run while it is
        /// set.
        /// </summary>
        byte[] palette;
        /// <summary>
        /// One of 8, 15, 24 or 32. The value 15 exists only inside LoadTGA, until ConvertToRGB
        /// widens the pixels to 24.
        /// </summary>
        int bitsPerPixel;
        /// <summary>
        /// Bit depth of one palette entry, taken from header byte 7. It becomes the pixel depth
        /// once ConvertPalette has run.
        /// </summary>
        int bitsPerPaletteEntry;
        /// <summary>
        /// Number of palette entries, read from header bytes 5 and 6. ConvertPalette resets it to
        /// 0.
        /// </summary>
        int paletteEntryCount;

        /// <summary>
        /// Width and height are read from two little-endian header bytes each, so a loaded image
        /// has at most 65535 pixels per side.
        /// </summary>
        int width;
        int height;

        public TruevisionTarga()
        {
            Init();
        }

        /// <summary>
        /// The fixed TGA header length. The image ID, the palette and the pixel data follow it in
        /// that order.
        /// </summary>
        const int TargaHeaderSize = 18;

        public static int HeaderSizeInBytes
        {
            get { return TargaHeaderSize; }
        }

        /// <summary>
        /// Unpadded size of data. For example, a 10 x 4 image at 24 bits gives 40 pixels * 3 = 120
        /// bytes.
        /// </summary>
        private int SizeInBytes
        {
            get { return PixelCount * BytesPerPixel; }
        }

        /// <summary>
        /// Row length within data, without padding. GDI+ bitmap rows can be longer, which is why
        /// MakeBitmap and FromBitmap index with the bitmap stride separately.
        /// </summary>
        private int BytesPerRow
        {
            get { return Width * BytesPerPixel; }
        }

        //------------------------------------------------------------------------------
        public string FileName
        {
            get { return fileName; }
            set { fileName = value; }
        }

        //------------------------------------------------------------------------------
        public int PixelCount
        {
            // Width * Height, computed each time from the current fields.
            get { return Width * Height; }
        }

        //------------------------------------------------------------------------------
        public int Width
        {
            get { return width; }
        }

        //------------------------------------------------------------------------------
        public int Height
        {
            get { return height; }
        }

        //------------------------------------------------------------------------------
        public int BitsPerPixel
        {
            get { return bitsPerPixel; }
        }

        //------------------------------------------------------------------------------
        public int BytesPerPixel
        {
            // 15-bit pixels take two bytes each. The other depths are divided by 8, so 8 gives 1,
            // 24 gives 3 and 32 gives 4. Any other value gives a byte count that the other methods
            // reject.
            get { return (bitsPerPixel == 15) ? 2 : (bitsPerPixel >> 3); } // 1 Byte je 8 Bit
        }

        //------------------------------------------------------------------------------
        public byte[] PixelData
        {
            get { return data; }
        }


        //------------------------------------------------------------------------------
        private void Init()
        {
            // Puts the object into the empty state. The constructor calls it directly and Delete
            // calls it before each load or create.
            fileName = String.Empty;
            width = 0;
            height = 0;
            bitsPerPaletteEntry = 0;
            bitsPerPixel = 0;
            paletteEntryCount = 0;
            data = null;
            palette = null;
        }

        //------------------------------------------------------------------------------
        private void Delete()
        {
            // Drops the pixel and palette arrays, then resets every field through Init, including
            // fileName.
            if (data != null)
                data = null;
            if (palette != null)
                palette = null;
            Init();
        }

        //------------------------------------------------------------------------------
        public Bitmap MakeBitmap()
        {
            Bitmap bitmap = null;
            BitmapData bitmapBitmapData = null;
            int bitmapStride = 0;
            unsafe
            {
                byte* pBitmapBitmapData;
                int x, y;
                int w, h;
                int bytesPerRow, bytesPerPixel;
                ColorPalette bitmapPalette = null;
                Color color;

                // Refuses to convert when no image has been loaded or created.
                if (data == null)
                {
                    throw new ArgumentNullException("data", "Leeres Bild.");
                }

                // GDI+ rows start at the top while data is stored bottom-up, so the rows are
                // flipped before the copy. The call at the end flips them back.
                FlipUpDown();

                bytesPerRow = BytesPerRow;
                bytesPerPixel = BytesPerPixel;

                // This starting value is replaced by the real bitmap stride after LockBits in each
                // supported case.
                bitmapStride = bytesPerRow;
                h = height;
                w = width;
                Rectangle bitmapRectangle = new Rectangle(0, 0, w, h);

                switch (bitsPerPixel)
                {
                    case 8:
                        bitmap = new Bitmap(w, h, PixelFormat.Format8bppIndexed);

                        // 8-bit data is treated as gray levels, because palette images were
                        // already expanded on load. Palette entry x is therefore the gray (x,x,x).
                        bitmapPalette = bitmap.Palette;
                        for (x = 0; x < 256; x++)
                        {
                            color = Color.FromArgb(x, x, x);
                            bitmapPalette.Entries[x] = color;
                        }
                        bitmap.Palette = bitmapPalette;

                        bitmapBitmapData = bitmap.LockBits(bitmapRectangle, ImageLockMode.WriteOnly, bitmap.PixelFormat);
                        pBitmapBitmapData = (byte*)bitmapBitmapData.Scan0.ToPointer();
                        // GDI+ pads each row to a multiple of 4 bytes. For example, a width of 3
                        // at 8 bits gives bytesPerRow 3 but a stride of 4, so source and target
                        // rows are addressed with separate lengths.
                        bitmapStride = Math.Abs(bitmapBitmapData.Stride);
                        for (y = 0; y < h; y++)
                        {
                            for (x = 0; x < w; x++)
                            {
                                pBitmapBitmapData[y * bitmapStride + x] = data[y * bytesPerRow + x];
                            }
                        }
                        bitmap.UnlockBits(bitmapBitmapData);
                        break;

                    // 32-bit images become 24-bit bitmaps. Stepping by bytesPerPixel = 4 skips the
                    // alpha byte, so transparency is lost.
                    case 24:
                    case 32:
                        bitmap = new Bitmap(w, h, PixelFormat.Format24bppRgb);

                        bitmapBitmapData = bitmap.LockBits(bitmapRectangle, ImageLockMode.WriteOnly, bitmap.PixelFormat);
                        pBitmapBitmapData = (byte*)bitmapBitmapData.Scan0.ToPointer();
                        bitmapStride = Math.Abs(bitmapBitmapData.Stride);
                        for (y = 0; y < h; y++)
                        {
                            for (x = 0; x < w; x++)
                            {
                                // data holds R,G,B while GDI+ 24bpp memory holds B,G,R. Target
                                // byte 0 therefore gets source byte 2, and target byte 2 gets
                                // source byte 0.
                                pBitmapBitmapData[y * bitmapStride + x * 3] = data[y * bytesPerRow + x * bytesPerPixel + 2];
                                pBitmapBitmapData[y * bitmapStride + x * 3 + 1] = data[y * bytesPerRow + x * bytesPerPixel + 1];
                                pBitmapBitmapData[y * bitmapStride + x * 3 + 2] = data[y * bytesPerRow + x * bytesPerPixel + 0];
                            }
                        }
                        bitmap.UnlockBits(bitmapBitmapData);
                        break;

                    default:
                        // Restores the bottom-up row order before throwing, so a failed call
                        // leaves data as it was.
                        FlipUpDown();
                        throw new ArgumentOutOfRangeException("bitsPerPixel", "Farbtiefe nicht unterstützt.");
                }

                // Undoes the first flip so the object keeps its bottom-up layout after a
                // successful conversion.
                FlipUpDown();
            }
            return bitmap;
        }

        //------------------------------------------------------------------------------
        public static TruevisionTarga FromBitmap(Bitmap bitmap)
        {
            // Builds a new image with the same size as the bitmap. It copies the pixels row by row
            // from the locked bitmap memory and finally flips the rows into bottom-up order.
            TruevisionTarga targa = null;
            BitmapData bitmapBitmapData = null;

            unsafe
            {
                byte* pBitmapBitmapData;
                byte* pBitmapBitmapDataRow;
                int x, y;
                int i, j;
                byte r, g, b, a;
                int targaWidth, targaHeight;
                int bmpWidth, bmpHeight;
                int bmpStride;

                targa = new TruevisionTarga();

                bmpWidth = bitmap.Width;
                bmpHeight = bitmap.Height;

                // Picks the target depth from the pixel format. 32bppRgb maps to 24 because its
                // fourth byte carries no alpha. Any other format throws before the bitmap is
                // locked.
                switch (bitmap.PixelFormat)
                {
                    // Indexed bitmaps keep their raw index bytes. The bitmap's own palette is not
                    // read, so the indices are later treated as gray levels by MakeBitmap and
                    // SaveTGA.
                    case PixelFormat.Format8bppIndexed:
                        targa.CreateEmptyImage(bmpWidth, bmpHeight, 8);
                        break;
                    case PixelFormat.Format24bppRgb:
                        targa.CreateEmptyImage(bmpWidth, bmpHeight, 24);
                        break;
                    case PixelFormat.Format32bppRgb:
                        targa.CreateEmptyImage(bmpWidth, bmpHeight, 24);
                        break;
                    case PixelFormat.Format32bppArgb:
                        targa.CreateEmptyImage(bmpWidth, bmpHeight, 32);
                        break;
                    default:
                        throw new ArgumentOutOfRangeException("Nicht unterstütztes Bitmap-PixelFormat.");
                }

                Rectangle bmpRectangle = new Rectangle(0, 0, bitmap.Width, bitmap.Height);
                bitmapBitmapData = bitmap.LockBits(bmpRectangle, ImageLockMode.ReadOnly, bitmap.PixelFormat);

                targaWidth = targa.Width;
                targaHeight = targa.Height;

                i = 0;
                // Each source row starts at Scan0 + y * stride. Padding bytes at the end of a row
                // are skipped because j restarts at 0 for every row, while i runs on through
                // targaData without gaps.
                bmpStride = Math.Abs(bitmapBitmapData.Stride);
                pBitmapBitmapData = (byte*)bitmapBitmapData.Scan0.ToPointer();

                // targaData and targa.data are the same array, so filling targaData fills the new
                // image.
                byte[] targaData = targa.data; // call by reference

                switch (bitmap.PixelFormat)
                {
                    case PixelFormat.Format8bppIndexed:
                        for (y = 0; y < targaHeight; y++)
                        {
                            pBitmapBitmapDataRow = pBitmapBitmapData + y * bmpStride;
                            j = 0;
                            for (x = 0; x < targaWidth; x++)
                            {
                                targaData[i] = pBitmapBitmapDataRow[j];
                                i++;
                                j++;
                            }
                        }
                        break;

                    case PixelFormat.Format24bppRgb:
                        for (y = 0; y < targaHeight; y++)
                        {
                            pBitmapBitmapDataRow = pBitmapBitmapData + y * bmpStride;
                            j = 0;
                            for (x = 0; x < targaWidth; x++)
                            {
                                // GDI+ stores each pixel as B,G,R. The bytes are written out as
                                // R,G,B to match the in-memory layout.
                                b = pBitmapBitmapDataRow[j];
                                j++;
                                g = pBitmapBitmapDataRow[j];
                                j++;
                                r = pBitmapBitmapDataRow[j];
                                j++;

                                targaData[i] = r;
                                i++;
                                targaData[i] = g;
                                i++;
                                targaData[i] = b;
                                i++;
                            }
                        }
                        break;

                    case PixelFormat.Format32bppRgb:
                        for (y = 0; y < targaHeight; y++)
                        {
                            pBitmapBitmapDataRow = pBitmapBitmapData + y * bmpStride;
                            j = 0;
                            for (x = 0; x < targaWidth; x++)
                            {
                                b = pBitmapBitmapDataRow[j];
                                j++;
                                g = pBitmapBitmapDataRow[j];
                                j++;
                                r = pBitmapBitmapDataRow[j];
                                j++;
                                // Skips the unused fourth byte of a Format32bppRgb pixel.
                                j++;

                                targaData[i] = r;
                                i++;
                                targaData[i] = g;
                                i++;
                                targaData[i] = b;
                                i++;
                            }
                        }
                        break;

                    case PixelFormat.Format32bppArgb:
                        for (y = 0; y < targaHeight; y++)
                        {
                            pBitmapBitmapDataRow = pBitmapBitmapData + y * bmpStride;
                            j = 0;
                            for (x = 0; x < targaWidth; x++)
                            {
                                b = pBitmapBitmapDataRow[j];
                                j++;
                                g = pBitmapBitmapDataRow[j];
                                j++;
                                r = pBitmapBitmapDataRow[j];
                                j++;
                                // In Format32bppArgb the fourth byte is alpha. It is kept as the
                                // fourth channel.
                                a = pBitmapBitmapDataRow[j];
                                j++;

                                targaData[i] = r;
                                i++;
                                targaData[i] = g;
                                i++;
                                targaData[i] = b;
                                i++;
                                targaData[i] = a;
                                i++;
                            }
                        }
                        break;
                }

                bitmap.UnlockBits(bitmapBitmapData);

                // The rows were filled top-down, so they are flipped into the bottom-up order the
                // rest of the class expects.
                targa.FlipUpDown();
            }
            return targa;
        }


        //------------------------------------------------------------------------------
        public void CreateEmptyImage(int width, int height, int bitsPerPixel)
        {
            // Only 8, 24 and 32 bits are accepted. Any other depth throws before the current image
            // is cleared.
            switch (bitsPerPixel)
            {
                case 32:
                case 24:
                case 8:
                    // Delete also clears fileName, so a created image needs SaveAs or the FileName
                    // setter before Save will work.
                    Delete();
                    this.bitsPerPixel = bitsPerPixel;
                    this.width = width;
                    this.height = height;
                    // A new array is zero-filled, so the image starts black, or with gray level 0
                    // at 8 bits.
                    this.data = new byte[SizeInBytes];
                    // When the width or height is 0 the array is empty, and this write throws
                    // IndexOutOfRangeException.
                    this.data[0] = 0;
                    break;
                default:
                    throw new ArgumentOutOfRangeException("bitsPerPixel", "Nicht unterstützte Farbtiefe.");
            }
        }

        //------------------------------------------------------------------------------
        public void Load(string fileName)
        {
            // Clears the current image before anything is read, so after a failed load the object
            // is empty apart from fileName.
            Delete();
            this.fileName = fileName;
            // The extension is compared in lower case. For any extension other than .tga nothing
            // is loaded and the object stays empty.
            switch (Path.GetExtension(fileName).ToLower())
            {
                case ".tga":
                    LoadTGA(fileName);
                    break;
            }
        }

        //------------------------------------------------------------------------------
        private void LoadTGA(string fileName)
        {
            Stream stream = null;
            BinaryReader br = null;
            byte[] header = null;
            byte[] imageIDBuffer = null;
            byte[] targaCompressedImageData = null;

            int x, i, byteCount;
            byte r, g, b, a;
            int targaBytesRead;
            int byteCountR, byteCountA;
            int targaColorMapSizeInBytes;
            bool compressed;

            // The whole file is read into memory, so the reader works on a MemoryStream and a
            // short read simply returns fewer bytes.
            stream = new MemoryStream(File.ReadAllBytes(fileName));
            br = new BinaryReader(stream);

            header = new byte[TargaHeaderSize];
            // If the file is shorter than 18 bytes, the header bytes that were not read stay 0.
            // Depth 0 then fails the depth check below.
            header[0] = 0;
            br.Read(header, 0, header.Length);

            // Header byte 16 is the pixel depth. Byte 2 is the TGA image type: 1 is raw
            // color-mapped, 2 is raw true-color, and 9 and 10 are their run-length encoded forms.
            if (header[16] != 32 && header[16] != 24 && header[16] != 15 && header[16] != 8)
            {
                throw new InvalidOperationException("Nicht unterstützte Farbtiefe.");
            }
            else if (header[2] != 10 && header[2] != 9 && header[2] != 2 && header[2] != 1)
            {
                throw new InvalidOperationException("Nicht unterstützter TGA-Typ.");
            }

            // The run-length image types have values 9 or higher, so these types select the
            // decoder below.
            compressed = header[2] == 9 || header[2] == 10 || header[2] == 11;

            if (header[0] > 0) // Image ID vorhanden?
            {
                // Header byte 0 is a length of at most 255, so a 256-byte buffer always has room.
                // The ID is read only to move the stream past it and is then discarded.
                imageIDBuffer = new byte[256];
                imageIDBuffer[0] = 0;
                targaBytesRead = br.Read(imageIDBuffer, 0, header[0]);
                if (targaBytesRead != header[0])
                {
                    throw new InvalidOperationException("Fehler beim Lesen der Bild-ID! Gelesen: " + targaBytesRead + " Bytes. Erwartet: " + header[0] + " Bytes.");
                }
                imageIDBuffer = null;
            }

            // Palette vorhanden?
            if (header[1] == 1)
            {
                // Header byte 1 set to 1 means a color map follows the image ID. Byte 7 is its
                // entry size, and only 15, 24 or 32 bits are accepted.
                if (header[7] != 32 && header[7] != 24 && header[7] != 15)
                {
                    throw new InvalidOperationException("Farbtiefe der Paletteneinträge nicht unterstützt.");
                }

                // Little-endian 16-bit count from bytes 5 and 6. For example, 0x00 and 0x01 give
                // 256 entries.
                paletteEntryCount = (header[5] & 255) | (header[6] & 255) << 8;
                // 15-bit entries take two bytes each, and other sizes take size/8 bytes. For
                // example, 256 entries at 24 bits give 768 bytes.
                targaColorMapSizeInBytes = (header[7] == 15) ? (paletteEntryCount << 1) : (paletteEntryCount * (header[7] >> 3));
                bitsPerPaletteEntry = header[7];
                palette = new byte[targaColorMapSizeInBytes];
                palette[0] = 0;
                targaBytesRead = br.Read(palette, 0, targaColorMapSizeInBytes);
                if (targaBytesRead != targaColorMapSizeInBytes)
                {
                    throw new InvalidOperationException("Fehler beim Lesen der Palette! Gelesen: " + targaBytesRead + " Bytes. Erwartet: " + targaColorMapSizeInBytes + " Bytes.");
                }
            }

            // Little-endian values. For example, bytes 0x20 and 0x03 give a width of 0x0320 = 800.
            width = (header[12] & 255) | (header[13] & 255) << 8;
            height = (header[14] & 255) | (header[15] & 255) << 8;

            bitsPerPixel = header[16];

            // Sized for the final depth read from the header. For 8-bit color-mapped files it
            // holds indices until ConvertPalette replaces it.
            data = new byte[SizeInBytes];

            if (!compressed)
            {
                // Uncompressed files must supply every pixel byte, otherwise the load throws.
                targaBytesRead = br.Read(data, 0, SizeInBytes);
                if (targaBytesRead != SizeInBytes)
                {
                    throw new InvalidOperationException("Fehler beim Lesen der Palette! Gelesen: " + targaBytesRead + " Bytes. Erwartet: " + SizeInBytes + " Bytes.");
                }
            }
            else // Compressed
            {
                // Run-length data is at most one header byte per pixel larger than the raw data,
                // which is the case when every packet holds one pixel. The buffer therefore asks
                // for SizeInBytes + PixelCount bytes.
                targaCompressedImageData = new byte[SizeInBytes + PixelCount];
                x = 0;
                i = 0;
                byteCount = 0;
                // The file can end before the buffer is full. targaBytesRead records how much is
                // valid, and the bytes after it stay 0.
                targaBytesRead = br.Read(targaCompressedImageData, 0, targaCompressedImageData.Length);
                switch (bitsPerPixel)
                {
                    case 8: // 8 Bit -> RLI
                        while (true)
                        {
                            // Checks that the whole packet can be read and that its pixels fit in
                            // data before any index below is used. An incomplete or overlong
                            // packet throws instead.
                            CheckRlePacket(targaCompressedImageData, x, data, i, 1);
                            // With the high bit set, the packet is a run: the low 7 bits plus 1
                            // give the repeat count, and a single pixel value follows.
                            if ((targaCompressedImageData[x] & 128) != 0)
                            {
                                // For example, header byte 0x83 gives (0x83 & 127) + 1 = 4 copies
                                // of the next byte.
                                byteCountR = (targaCompressedImageData[x] & 127) + 1;
                                x++;
                                r = targaCompressedImageData[x];
                                x++;
                                for (byteCount = 0; byteCount < byteCountR; byteCount++)
                                {
                                    data[i] = r;
                                    i++;
                                }
                            }
                            else
                            {
                                // With the high bit clear, the header value plus 1 literal pixels
                                // follow. For example, 0x02 means 3 pixels are copied as they are.
                                byteCountR = targaCompressedImageData[x] + 1;
                                x++;
                                for (byteCount = 0; byteCount < byteCountR; byteCount++)
                                {
                                    data[i] = targaCompressedImageData[x];
                                    i++;
                                    x++;
                                }
                            }

                            // Schleife beenden wenn das Lesen des RLI oder
                            // das Komprimieren abgeschlossen ist
                            if (x >= targaBytesRead || i >= SizeInBytes)
                            {
                                break;
                            }
                        }
                        break;
                    case 15: // 15 Bit
                        while (true)
                        {
                            // 15-bit pixels stay as their two raw bytes, low byte first. a and r
                            // here are just those two bytes, and ConvertToRGB widens them after
                            // decoding.
                            CheckRlePacket(targaCompressedImageData, x, data, i, 2);
                            if ((targaCompressedImageData[x] & 128) != 0)
                            {
                                byteCountR = (targaCompressedImageData[x] & 127) + 1;
                                x++;
                                a = targaCompressedImageData[x];
                                x++;
                                r = targaCompressedImageData[x];
                                x++;
                                for (byteCount = 0; byteCount < byteCountR; byteCount++)
                                {
                                    data[i] = a;
                                    i++;
                                    data[i] = r;
                                    i++;
                                }
                            }
                            else
                            {
                                byteCountA = targaCompressedImageData[x] + 1;
                                x++;
                                for (byteCount = 0; byteCount < byteCountA; byteCount++)
                                {
                                    data[i] = targaCompressedImageData[x];
                                    i++;
                                    x++;
                                    data[i] = targaCompressedImageData[x];
                                    i++;
                                    x++;
                                }
                            }

                            // Schleife beenden wenn das Lesen des RLI oder
                            // das Komprimieren abgeschlossen ist
                            if (x >= targaBytesRead || i >= SizeInBytes)
                            {
                                break;
                            }
                        }
                        break;

                    case 24: // 24 Bit
                        while (true)
                        {
                            // The bytes keep the file's B,G,R order. b, g and r name them in that
                            // order, and ReverseColors later swaps them to R,G,B.
                            CheckRlePacket(targaCompressedImageData, x, data, i, 3);
                            if ((targaCompressedImageData[x] & 128) != 0)
                            {
                                byteCountR = (targaCompressedImageData[x] & 127) + 1;
                                x++;
                                b = targaCompressedImageData[x];
                                x++;
                                g = targaCompressedImageData[x];
                                x++;
                                r = targaCompressedImageData[x];
                                x++;
                                for (byteCount = 0; byteCount < byteCountR; byteCount++)
                                {
                                    data[i] = b;
                                    i++;
                                    data[i] = g;
                                    i++;
                                    data[i] = r;
                                    i++;
                                }
                            }
                            else
                            {
                                byteCountA = targaCompressedImageData[x] + 1;
                                x++;
                                for (byteCount = 0; byteCount < byteCountA; byteCount++)
                                {
                                    data[i] = targaCompressedImageData[x];
                                    i++;
                                    x++;
                                    data[i] = targaCompressedImageData[x];
                                    i++;
                                    x++;
                                    data[i] = targaCompressedImageData[x];
                                    i++;
                                    x++;
                                }
                            }

                            // Schleife beenden wenn das Lesen des RLI oder
                            // das Komprimieren abgeschlossen ist
                            if (x >= targaBytesRead || i >= SizeInBytes)
                            {
                                break;
                            }
                        }
                        break;

                    case 32: // 32 Bit
                        while (true)
                        {
                            // Same packet layout as 24 bits, with a fourth byte for alpha in each
                            // pixel.
                            CheckRlePacket(targaCompressedImageData, x, data, i, 4);
                            if ((targaCompressedImageData[x] & 128) != 0)
                            {
                                byteCountR = (targaCompressedImageData[x] & 127) + 1;
                                x++;
                                b = targaCompressedImageData[x];
                                x++;
                                g = targaCompressedImageData[x];
                                x++;
                                r = targaCompressedImageData[x];
                                x++;
                                a = targaCompressedImageData[x];
                                x++;
                                for (byteCount = 0; byteCount < byteCountR; byteCount++)
                                {
                                    data[i] = b;
                                    i++;
                                    data[i] = g;
                                    i++;
                                    data[i] = r;
                                    i++;
                                    data[i] = a;
                                    i++;
                                }
                            }
                            else
                            {
                                byteCountA = targaCompressedImageData[x] + 1;
                                x++;
                                for (byteCount = 0; byteCount < byteCountA; byteCount++)
                                {
                                    data[i] = targaCompressedImageData[x];
                                    i++;
                                    x++;
                                    data[i] = targaCompressedImageData[x];
                                    i++;
                                    x++;
                                    data[i] = targaCompressedImageData[x];
                                    i++;
                                    x++;
                                    data[i] = targaCompressedImageData[x];
                                    i++;
                                    x++;
                                }
                            }

                            // Schleife beenden wenn das Lesen des RLI oder
                            // das Komprimieren abgeschlossen ist
                            if (x >= targaBytesRead || i >= SizeInBytes)
                            {
                                break;
                            }
                        }
                        break;
                    default:
                        throw new InvalidOperationException("Farbtiefe der Paletteneinträge nicht unterstützt.");
                }

                targaCompressedImageData = null;
            }

            // Closing the reader before the conversions is harmless because all remaining work
            // uses the arrays already read.
            br.Close();
            stream.Close();

            // The order matters. Palette expansion can leave 15-bit pixels, so it must run before
            // the 15-bit widening. Both must finish before ReverseColors, which only handles 24
            // and 32 bits.
            if (header[1] == 1)
            {
                ConvertPalette();
            }

            if (bitsPerPixel == 15)
            {
                ConvertToRGB();
            }

            // Turns the file's B,G,R(,A) order into R,G,B(,A). 8-bit gray data is returned
            // unchanged.
            ReverseColors();

            // Horizontal Flip
            if ((header[17] & (1 << 4)) != 0)
            {
                // Descriptor bit 4 marks right-to-left pixel order. Flipping makes every row run
                // left to right.
                FlipLeftRight();
            }

            // Vertical Flip
            if ((header[17] & (1 << 5)) != 0)
            {
                // Descriptor bit 5 marks a top-left origin. Flipping gives the bottom-up row order
                // that the other methods expect.
                FlipUpDown();
            }
        }

        //------------------------------------------------------------------------------
        private static void CheckRlePacket(byte[] input, int inputPos, byte[] output, int outputPos, int bytesPerPixel)
        {
            // Validates one packet whose header byte is at inputPos. It throws when the header
            // itself is outside the input.
            if (inputPos < 0 || inputPos >= input.Length)
            {
                throw new InvalidOperationException("Fehlerhafte komprimierte Bilddaten.");
            }
            // The count uses the low 7 bits for both packet kinds, because a raw packet's header
            // is below 128 anyway.
            int count = (input[inputPos] & 127) + 1;
            // The input needs the header byte plus one pixel for a run, or plus count pixels for a
            // raw packet. For example, a raw header 0x02 at 3 bytes per pixel needs 1 + 3 * 3 = 10
            // bytes, and the output needs 9 free bytes.
            int inputBytes = 1 + (((input[inputPos] & 128) != 0) ? bytesPerPixel : count * bytesPerPixel);
            if (inputBytes > input.Length - inputPos || count * bytesPerPixel > output.Length - outputPos)
            {
                throw new InvalidOperationException("Fehlerhafte komprimierte Bilddaten.");
            }
        }

        //------------------------------------------------------------------------------
        public void Save()
        {
            // Writes to the stored fileName. For an object that was never loaded or named this is
            // the empty string, and SaveAs throws.
            SaveAs(this.fileName);
        }

        //------------------------------------------------------------------------------
        public void SaveAs(string fileName)
        {
            // Only an empty name is rejected here. Like Load, a name whose extension is not .tga
            // is silently ignored.
            if (fileName.Length == 0)
            {
                throw new InvalidOperationException("Fehlender Dateiname beim Speichern des Bildes.");
            }
            switch (Path.GetExtension(fileName).ToLower())
            {
                case ".tga":
                    SaveTGA(fileName);
                    break;
            }
        }

        //------------------------------------------------------------------------------
        private void SaveTGA(string fileName, bool compress)
        {
            byte[] header = null;
            int targaBytesWritten;
            byte[] targaCompressedImageData;
            int targaCompressedSizeInBytes;
            byte[] targaData;
            byte[] targaPalette;
            Stream stream = null;
            BinaryWriter bw = null;

            // A palette is still set only while a load is in progress. Loaded images have already
            // been expanded, so saving them is not blocked here.
            if (palette != null)
            {
                throw new InvalidOperationException("Speichern von indizierten Bildern nicht unterstützt.");
            }

            if (bitsPerPixel != 32 && bitsPerPixel != 24 && bitsPerPixel != 8)
            {
                throw new InvalidOperationException("Speichern des Bildes nicht möglich. Nicht unterstützte Farbtiefe!");
            }

            // The target file is created before the channel swap. If this throws, data is left
            // untouched.
            stream = new FileStream(fileName, FileMode.Create);

            // Brings the pixels into the file's B,G,R(,A) order for writing. The call at the end
            // swaps them back.
            ReverseColors();

            header = new byte[TargaHeaderSize];
            header[0] = 0;

            // 8-bit images are written as color-mapped with a gray palette: type 9 when
            // compressed, type 1 when raw.
            if (bitsPerPixel == 8)
            {
                header[1] = 1; // ColorMapType
                header[2] = (byte)(compress ? 9 : 1);  // ImageTypeCode
                // Bytes 5 and 6 give the little-endian entry count 0x0100 = 256, and byte 7 gives
                // 24 bits per entry, which matches the 768-byte palette written below.
                header[6] = 1;  // ColorMapLength (256)
                header[7] = 24; // ColorMapEntrySize
            }
            else
            {
                header[2] = (byte)(compress ? 10 : 2);  // ImageTypeCode
            }
            // Width and height are stored little-endian. Byte 17 stays 0, meaning a bottom-left
            // origin and left-to-right rows, which matches the in-memory layout, so no flip is
            // needed.
            header[12] = (byte)(width & 255);
            header[13] = (byte)(width >> 8 & 255);
            header[14] = (byte)(height & 255);
            header[15] = (byte)(height >> 8 & 255);
            header[16] = (byte)(bitsPerPixel);

            targaCompressedImageData = null;

            targaCompressedSizeInBytes = 0;

            if (!compress)
            {
                targaData = this.data;
                targaBytesWritten = SizeInBytes;
            }
            else // if compress
            {
                // Uses the same worst-case size as the decoder, which is never smaller than
                // SizeInBytes, so CompressData does not need to resize it.
                targaCompressedImageData = new byte[SizeInBytes + PixelCount];
                CompressData(this.data, SizeInBytes, ref targaCompressedImageData, ref targaCompressedSizeInBytes, bitsPerPixel, width);
                targaData = targaCompressedImageData;
                targaBytesWritten = targaCompressedSizeInBytes;
            }

            bw = new BinaryWriter(stream);

            // Byte 0 of the header is 0, so no image ID is written and the palette or pixels
            // follow the 18 header bytes directly.
            bw.Write(header);

            if (bitsPerPixel == 8)
            {
                // 256 entries of 3 bytes. Entry x holds (x,x,x), so each 8-bit value reads back as
                // that gray level.
                targaPalette = new byte[768];
                for (int x = 0, y = 0; x < 256; x++, y += 3)
                {
                    targaPalette[y + 0] = (byte)x;
                    targaPalette[y + 1] = (byte)x;
                    targaPalette[y + 2] = (byte)x;
                }
                bw.Write(targaPalette);
                targaPalette = null;
                // Clears any leftover palette so later saves are not blocked.
                palette = null;
            }

            bw.Write(targaData, 0, targaBytesWritten);

            bw.Close();
            stream.Close();

            if (compress)
            {
                targaCompressedImageData = null;
            }

            // Restores the R,G,B(,A) order so the image in memory is unchanged by saving.
            ReverseColors();
        }

        //------------------------------------------------------------------------------
        private void SaveTGA(string fileName)
        {
            // The single-argument form always writes run-length encoded TGA.
            SaveTGA(fileName, true);
        }


        //------------------------------------------------------------------------------
        public static void CompressData(byte[] uncompressedInput, int uncompressedSizeInBytes, ref byte[] compressedOutput, ref int compressedSizeInBytes, int bitsPerPixel, int width)
        {
            int r, d, dPixelSize;
            int byteCount;

            // Array.Resize replaces the array through the ref parameter, so the caller gets the
            // larger buffer. to is taken only afterwards so that it refers to that new array.
            if (compressedOutput.Length < uncompressedSizeInBytes)
            {
                Array.Resize(ref compressedOutput, uncompressedSizeInBytes);
            }

            byte[] from = uncompressedInput;
            byte[] to = compressedOutput;

            r = 0;           // Allgemeiner von 0 bis size-1 laufender Zaehler
            d = 0;           // Aktuelle Position im to-Buffer
            // Every loop below stops when r reaches this byte count. compressedSizeInBytes
            // receives the final d.
            dPixelSize = uncompressedSizeInBytes;

            switch (bitsPerPixel)
            {
                case 8:
                    {
                        // At 8 bits one byte is one pixel, so a row is width bytes long. Packets
                        // never span rows: runs and literal blocks both stop at a multiple of
                        // scanline.
                        int scanline = width;

                        while (r < dPixelSize)
                        {
                            // Counts how many following bytes equal from[r], up to 128, the
                            // largest count a packet header can hold. When the loop runs out,
                            // byteCount is the run length in pixels.
                            for (byteCount = 1; byteCount < 128 && r + byteCount < dPixelSize; byteCount++)
                            {
                                if (from[r] != from[r + byteCount])
                                    break;

                                // Stops the run at the first byte of the next row.
                                if ((r + byteCount) % scanline == 0)
                                    break;
                            }

                            // byteCount 1 means the next pixel differs, so a raw packet is built
                            // instead of a run.
                            if (byteCount == 1)
                            {
                                // no repeated bytes found
                                // search for data to copy

                                for (byteCount = 2; byteCount < 128 && r + byteCount < dPixelSize; byteCount++)
                                {
                                    // Extends the literal block while neighbours differ. It stops
                                    // before a pair of equal pixels so that pair can start a run
                                    // packet.
                                    if (from[r + byteCount - 1] == from[r + byteCount])
                                        break;

                                    // Also stops when the candidate pixel would start a new row.
                                    if ((r + byteCount - 1) % scanline == 0)
                                        break;
                                }

                                // The loop stops one past the last literal pixel. The decrement
                                // gives the literal count. For example, with input 5,7,7,7 and
                                // width 4, the block at r = 0 holds one byte: header 0x00 followed
                                // by 5.
                                byteCount--;
                                to[d] = (byte)(byteCount - 1);
                                d += 1;

                                for (int i = 0; i < byteCount; i++)
                                {
                                    to[d] = from[r];
                                    d += 1;
                                    r += 1;
                                }
                            }
                            else
                            {
                                // Run header with the high bit set. Continuing the example, the
                                // three 7s give 0x82 followed by 7, and r moves to 4, so the
                                // output is 00 05 82 07.
                                to[d] = (byte)((byteCount - 1) | 128);
                                d += 1;
                                to[d] = from[r];
                                d += 1;
                                r += byteCount;
                            }
                        }
                    }
                    break;
                case 24:
                    {
                        // The 24-bit case works like the 8-bit case on 3-byte pixels. pixelsize is
                        // the byte offset of the pixel being compared and stays equal to 3 *
                        // byteCount.
                        int scanline = width * 3;
                        int pixelsize;

                        while (r < dPixelSize)
                        {
                            pixelsize = 3;
                            // Compares whole pixels. When the run ends, pixelsize is the byte
                            // length of the run. For example, 128 equal pixels give 384 bytes and
                            // header 0xFF.
                            for (byteCount = 1; byteCount < 128 && r + pixelsize < dPixelSize; byteCount++)
                            {
                                if (
                                    from[r] != from[r + pixelsize] ||
                                    from[r + 1] != from[r + pixelsize + 1] ||
                                    from[r + 2] != from[r + pixelsize + 2]
                                    )
                                    break;

                                if ((r + pixelsize) % scanline == 0)
                                {
                                    break;
                                }

                                // Moves on to compare the next pixel.
                                pixelsize += 3;
                            }

                            if (byteCount == 1)
                            {
                                // no repeated bytes found
                                // search for data to copy
                                pixelsize = 6;

                                // Starts with the pair at byte offsets 3 and 6, matching byteCount
                                // 2. It stops before two equal neighbouring pixels or before a
                                // pixel that starts a row.
                                for (byteCount = 2; byteCount < 128 && r + pixelsize < dPixelSize; byteCount++)
                                {
                                    if (
                                        from[r + pixelsize - 3] == from[r + pixelsize] &&
                                        from[r + pixelsize - 2] == from[r + pixelsize + 1] &&
                                        from[r + pixelsize - 1] == from[r + pixelsize + 2]
                                        )
                                        break;

                                    if ((r + pixelsize - 3) % scanline == 0)
                                    {
                                        break;
                                    }

                                    pixelsize += 3;
                                }

                                // Step back one pixel in both counters, so pixelsize is again 3 *
                                // byteCount and covers only the literal pixels.
                                pixelsize -= 3;
                                byteCount--;

                                to[d] = (byte)(byteCount - 1);
                                d += 1;

                                for (int i = 0; i < pixelsize; i++)
                                {
                                    to[d] = from[r];
                                    d += 1;
                                    r += 1;
                                }
                            }
                            else
                            {
                                // A run packet stores the header and one 3-byte pixel. r then
                                // skips every pixel the run covers.
                                to[d] = (byte)((byteCount - 1) | 128);
                                d += 1;
                                to[d] = from[r];
                                d += 1;
                                to[d] = from[r + 1];
                                d += 1;
                                to[d] = from[r + 2];
                                d += 1;
                                r += pixelsize;
                            }
                        }
                    }
                    break;
                case 32:
                    {
                        // Same scheme as 24 bits with 4-byte pixels, so pixelsize stays 4 *
                        // byteCount. The alpha byte takes part in every comparison.
                        int scanline = width * 4;
                        int pixelsize;

                        while (r < dPixelSize)
                        {
                            pixelsize = 4;
                            for (byteCount = 1; byteCount < 128 && r + pixelsize < dPixelSize; byteCount++)
                            {
                                if (
                                    from[r] != from[r + pixelsize] ||
                                    from[r + 1] != from[r + pixelsize + 1] ||
                                    from[r + 2] != from[r + pixelsize + 2] ||
                                    from[r + 3] != from[r + pixelsize + 3]
                                    )
                                    break;

                                if ((r + pixelsize) % scanline == 0)
                                {
                                    break;
                                }

                                pixelsize += 4;
                            }
                            if (byteCount == 1)
                            {
                                // no repeated bytes found
                                // search for data to copy
                                pixelsize = 8;

                                // Starts at byte offsets 4 and 8, which is the second and third
                                // pixel, matching byteCount 2.
                                for (byteCount = 2; byteCount < 128 && r + pixelsize < dPixelSize; byteCount++)
                                {
                                    if (
                                        from[r + pixelsize - 4] == from[r + pixelsize] &&
                                        from[r + pixelsize - 3] == from[r + pixelsize + 1] &&
                                        from[r + pixelsize - 2] == from[r + pixelsize + 2] &&
                                        from[r + pixelsize - 1] == from[r + pixelsize + 3]
                                        )
                                        break;

                                    if ((r + pixelsize - 4) % scanline == 0)
                                    {
                                        break;
                                    }

                                    pixelsize += 4;
                                }

                                // As in the 24-bit case, one pixel is dropped from both counters
                                // so they describe the literal block only.
                                pixelsize -= 4;
                                byteCount--;

                                to[d] = (byte)(byteCount - 1);
                                d += 1;

                                for (int i = 0; i < pixelsize; i++)
                                {
                                    to[d] = from[r];
                                    d += 1;
                                    r += 1;
                                }
                            }
                            else
                            {
                                to[d] = (byte)((byteCount - 1) | 128);
                                d += 1;
                                to[d] = from[r];
                                d += 1;
                                to[d] = from[r + 1];
                                d += 1;
                                to[d] = from[r + 2];
                                d += 1;
                                to[d] = from[r + 3];
                                d += 1;
                                r += pixelsize;
                            }
                        }
                    }
                    break;
                default:
                    throw new InvalidOperationException("Komprimierung der Bilddaten nicht möglich. Nicht unterstützte Farbtiefe!");
            }

            // Number of valid bytes written to compressedOutput. The rest of the buffer is not
            // part of the result.
            compressedSizeInBytes = d;
        }

        //------------------------------------------------------------------------------
        public void ConvertToRGBA()
        {
            // Uses alpha 255, which makes every pixel opaque.
            ConvertToRGBA(255);
        }

        //------------------------------------------------------------------------------
        public void ConvertToRGBA(byte alpha)
        {
            int i, j;
            int bytesPerPixel = BytesPerPixel;
            int pixelCount = PixelCount;
            byte[] tmpPixelData = null;

            // 32-bit images are left unchanged and keep their own alpha.
            switch (bitsPerPixel)
            {
                case 32:
                    return;
                case 24:
                case 8:
                    break;
                default:
                    throw new InvalidOperationException("Konvertierung nach RGBA nicht möglich. Nicht unterstützte Farbtiefe.");
            }

            tmpPixelData = new byte[pixelCount * 4];
            for (i = 0; i < pixelCount; i++)
            {
                for (j = 0; j < 3; j++)
                {
                    // At 24 bits the three channels are copied. At 8 bits the gray byte is copied
                    // into R, G and B alike. For example, gray 0x40 with the default alpha becomes
                    // 40 40 40 FF.
                    tmpPixelData[i * 4 + j] = data[i * bytesPerPixel + ((bytesPerPixel == 1) ? 0 : j)];
                }
                tmpPixelData[i * 4 + 3] = alpha;
            }
            this.data = tmpPixelData;
            // data is replaced only after the new array is complete, and bitsPerPixel changes with
            // it so SizeInBytes stays consistent.
            bitsPerPixel = 32;
        }

        //------------------------------------------------------------------------------
        public void FlipUpDown()
        {
            int bytesPerRow;
            int i, j;
            byte[] flipBuffer = null;

            bytesPerRow = BytesPerRow;
            flipBuffer = new byte[bytesPerRow];

            int y;
            // Swaps row y with its mirror row for the first height/2 rows. For example, with
            // height 5, rows 0 and 4 and rows 1 and 3 are swapped, and row 2 stays in place.
            int r = height >> 1;
            // j starts at the last row and moves up while i moves down. A one-row buffer holds row
            // i during each three-step swap.
            j = SizeInBytes - bytesPerRow;
            i = 0;
            for (y = 0; y < r; y++)
            {
                System.Buffer.BlockCopy(data, i, flipBuffer, 0, bytesPerRow);
                System.Buffer.BlockCopy(data, j, data, i, bytesPerRow);
                System.Buffer.BlockCopy(flipBuffer, 0, data, j, bytesPerRow);
                i += bytesPerRow;
                j -= bytesPerRow;
            }
            flipBuffer = null;
        }

        //------------------------------------------------------------------------------
        public void FlipLeftRight()
        {
            int bytesPerPixel;
            int i, l;
            byte[] flipBuffer = null;
            int x, y;

            bytesPerPixel = BytesPerPixel;
            flipBuffer = new byte[bytesPerPixel];

            int bytesPerRow = BytesPerRow;
            // Only half of each row is walked, and a middle pixel of an odd width stays in place.
            int halfWidth = width >> 1;
            for (y = 0; y < height; y++)
            {
                i = y * bytesPerRow;
                // l points at the last pixel of the row. Pixels i and l swap through a one-pixel
                // buffer, then move toward each other.
                l = i + bytesPerRow - bytesPerPixel;
                for (x = 0; x < halfWidth; x++)
                {
                    System.Buffer.BlockCopy(data, i, flipBuffer, 0, bytesPerPixel);
                    System.Buffer.BlockCopy(data, l, data, i, bytesPerPixel);
                    System.Buffer.BlockCopy(flipBuffer, 0, data, l, bytesPerPixel);
                    i += bytesPerPixel;
                    l -= bytesPerPixel;
                }
            }
            flipBuffer = null;
        }

        //------------------------------------------------------------------------------
        private void ConvertPalette()
        {
            int i, j, l, n;
            byte[] tmpPixelData = null;

            // Needs 8-bit index data. The 8-bit entry size is allowed here even though LoadTGA
            // accepts only 15, 24 or 32.
            if (bitsPerPixel != 8 || (bitsPerPaletteEntry != 32 && bitsPerPaletteEntry != 24 && bitsPerPaletteEntry != 15 && bitsPerPaletteEntry != 8))
            {
                throw new InvalidOperationException("Nicht unterstützte Farbtiefe bei der Auswertung der Farbpalette.");
            }

            n = 0;

            int pixelCount = PixelCount;
            // 15-bit entries take 2 bytes. They stay 15-bit after expansion, and LoadTGA widens
            // them afterwards through ConvertToRGB.
            int bytesPerPaletteEntry;

            if (bitsPerPaletteEntry == 15)
            {
                bytesPerPaletteEntry = 2;
            }
            else
            {
                bytesPerPaletteEntry = bitsPerPaletteEntry >> 3;
            }

            tmpPixelData = new byte[pixelCount * bytesPerPaletteEntry];

            for (i = 0; i < pixelCount; i++)
            {
                // Each index selects an entry counted from the start of the palette bytes as read.
                // For example, index 5 with 3-byte entries copies palette[15..17].
                l = data[i] * bytesPerPaletteEntry;
                // Indices that point past the palette throw instead of reading outside the array.
                if (l + bytesPerPaletteEntry > palette.Length)
                {
                    throw new InvalidOperationException("Palettenindex außerhalb der Farbpalette.");
                }
                for (j = 0; j < bytesPerPaletteEntry; j++)
                {
                    tmpPixelData[n] = palette[l];
                    n += 1;
                    l += 1;
                }
            }
            palette = null;
            paletteEntryCount = 0;
            this.data = tmpPixelData;
            // The pixels now carry the entry depth, and the palette is no longer needed, which is
            // what allows SaveTGA to save the image later.
            bitsPerPixel = bitsPerPaletteEntry;
            bitsPerPaletteEntry = 0;
        }
        //------------------------------------------------------------------------------
        private static unsafe void RGB16ToRGB24(ushort RGB16, byte* R, byte* G, byte* B)
        {
            *R = (byte)((RGB16 & 0x7c00) >> 7 | (RGB16 & 0x7c00) >> 12);
            *G = (byte)((RGB16 & 0x03e0) >> 2 | (RGB16 & 0x03e0) >> 7);
            *B = (byte)((RGB16 & 0x001f) << 3 | (RGB16 & 0x001f) >> 2);
        }

        //------------------------------------------------------------------------------
        private unsafe void ConvertToRGB()
        {
            int i;
            int pixelCount = PixelCount;
            // Each 2-byte pixel becomes 3 bytes, so a new array of PixelCount * 3 bytes is built.
            byte[] tmpPixelData = new byte[pixelCount * 3];

            fixed (byte* p = tmpPixelData)
            {
                // Reads each pixel as a little-endian 16-bit value: red in bits 10-14, green in
                // bits 5-9, blue in bits 0-4. Each 5-bit field is widened to 8 bits by shifting it
                // into the top bits and repeating its top 3 bits below. For example, a red field
                // of 16 becomes 0x80 | 0x04 = 0x84, and 31 becomes 0xFF.
                for (i = 0; i < pixelCount; i++)
                {
                    // B, G, R wie in der Datei; ReverseColors() dreht die Reihenfolge
                    RGB16ToRGB24((ushort)(data[i * 2] | data[i * 2 + 1] << 8), p + i * 3 + 2, p + i * 3 + 1, p + i * 3);
                }
            }
            // The depth is set to 24 together with the new array so that ReverseColors and
            // SizeInBytes see a consistent image.
            this.data = tmpPixelData;
            bitsPerPixel = 24;
        }

        //------------------------------------------------------------------------------
        private static unsafe void RGB24ToGray(byte R, byte G, byte B, byte* Gray)
        {
            double y;
            // Weighted sum of the channels with weights adding up to 1. The fraction is cut off
            // and the low byte kept. For example, pure red 255 gives 76.245, which becomes 76.
            y = 0.299 * R + 0.587 * G + 0.114 * B;
            *Gray = (byte)((int)y & 0x000000ff);
        }

        //------------------------------------------------------------------------------
        private void ReverseColors()
        {
            int i, j, k;
            byte r, g, b, a;
            int pixelCount;

            // Only 24 and 32 bits have a channel order to swap. Other depths return unchanged, so
            // the default case below is never reached.
            if (
                (bitsPerPixel != 32 &&
                bitsPerPixel != 24)
                )
            {
                return;
            }

            pixelCount = PixelCount;

            j = 0;
            i = 0;

            switch (bitsPerPixel)
            {
                case 24:
                    // Swaps the first and third byte of each pixel in place. The same call turns
                    // B,G,R into R,G,B and back, which is why SaveTGA can call it before and after
                    // writing.
                    for (k = 0; k < pixelCount; k++)
                    {
                        b = data[j];
                        j += 1;
                        g = data[j];
                        j += 1;
                        r = data[j];
                        j += 1;
                        data[i] = r;
                        i += 1;
                        data[i] = g;
                        i += 1;
                        data[i] = b;
                        i += 1;
                    }
                    break;

                case 32:
                    // At 32 bits the fourth byte, alpha, keeps its position.
                    for (k = 0; k < pixelCount; k++)
                    {
                        b = data[j];
                        j += 1;
                        g = data[j];
                        j += 1;
                        r = data[j];
                        j += 1;
                        a = data[j];
                        j += 1;
                        data[i] = r;
                        i += 1;
                        data[i] = g;
                        i += 1;
                        data[i] = b;
                        i += 1;
                        data[i] = a;
                        i += 1;
                    }
                    break;
                default:
                    throw new InvalidOperationException("Korrektur der Reihenfolge der Farbkanäle nicht möglich. Nicht unterstützte Farbtiefe.");
            }
        }

        //------------------------------------------------------------------------------
        protected virtual void Dispose(bool disposing)
        {
            // Only the managed arrays are released, by resetting the object to its empty state.
            if (disposing)
                Delete();
        }

        //------------------------------------------------------------------------------
        public void Dispose()
        {
            // Follows the standard dispose pattern. After this the object is empty but still
            // usable through Load or CreateEmptyImage.
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
