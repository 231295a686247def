using System.IO;

namespace Display
{
    /// <summary>
    /// An image for image symbols and texture fills: either RGBA pixels (Width x Height, rows top
    /// down) or, for a data texture, one value per texel. SourcePath is the file it was read
    /// from, if any; the renderer loads that file itself when it draws.
    /// </summary>
    public class PixelData
    {
        public string Name { get; }
        public string SourcePath { get; }
        public int Width { get; }
        public int Height { get; }
        public byte[] Pixels { get; }
        public float[] Values { get; }

        /// <summary>An image file; the name is its file name.</summary>
        public PixelData(string path)
        {
            SourcePath = path;
            Name = Path.GetFileName(path);
        }

        /// <summary>Copies the bitmap's pixels, as RGBA, under the given name.</summary>
        public PixelData(System.Drawing.Bitmap bitmap, string name)
        {
            Name = name;
            Width = bitmap.Width;
            Height = bitmap.Height;
            Pixels = new byte[Width * Height * 4];
            for (int y = 0; y < Height; y++)
                for (int x = 0; x < Width; x++)
                {
                    System.Drawing.Color c = bitmap.GetPixel(x, y);
                    int i = (y * Width + x) * 4;
                    Pixels[i] = c.R;
                    Pixels[i + 1] = c.G;
                    Pixels[i + 2] = c.B;
                    Pixels[i + 3] = c.A;
                }
        }

        /// <summary>A data texture of width x height values, row by row.</summary>
        internal PixelData(string name, int width, int height, float[] values)
        {
            Name = name;
            Width = width;
            Height = height;
            Values = values;
        }
    }
}
