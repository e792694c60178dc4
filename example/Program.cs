using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

// Example: "in.tga out.png" writes the picture as PNG; "in.png out.tga" (or .bmp) writes it as TGA.
class Program
{
    static void Main(string[] args)
    {
        if (Path.GetExtension(args[0]).ToLower() == ".tga")
        {
            using (TruevisionTarga targa = new TruevisionTarga())
            {
                targa.Load(args[0]);
                using (Bitmap bitmap = targa.MakeBitmap())
                {
                    bitmap.Save(args[1], ImageFormat.Png);
                }
            }
        }
        else
        {
            using (Bitmap bitmap = new Bitmap(args[0]))
            using (TruevisionTarga targa = TruevisionTarga.FromBitmap(bitmap))
            {
                targa.SaveAs(args[1]);
            }
        }
    }
}
