/*
 * Checks that Window.BitmapToByteArray and Window.FormatPixelData give the same bytes for one 2x2
 * bitmap: four per pixel in B, G, R, A order, left to right along each row, rows top to bottom.
 */
using System.Drawing;

using BelbeTor;
using Xunit;

namespace BelbeTor.Tests
{
    public class PixelDataTests
    {
        [Fact]
        public void BitmapToByteArrayGivesBGRARowMajor()
        {
            Bitmap TheBitmap = new Bitmap(2, 2);
            TheBitmap.SetPixel(0, 0, Color.FromArgb(255, 10, 20, 30));
            TheBitmap.SetPixel(1, 0, Color.FromArgb(255, 40, 50, 60));
            TheBitmap.SetPixel(0, 1, Color.FromArgb(255, 70, 80, 90));
            TheBitmap.SetPixel(1, 1, Color.FromArgb(0, 0, 0, 0));

            // Pixel (1,0), ARGB 255,40,50,60, becomes 60,50,40,255; the transparent last pixel
            // stays 0,0,0,0.
            byte[] Expected = { 30, 20, 10, 255, 60, 50, 40, 255, 90, 80, 70, 255, 0, 0, 0, 0 };
            Assert.Equal(Expected, Window.BitmapToByteArray(TheBitmap));
            Assert.Equal(Expected, Window.FormatPixelData(new[] { TheBitmap.GetPixel(0, 0), TheBitmap.GetPixel(1, 0), TheBitmap.GetPixel(0, 1), TheBitmap.GetPixel(1, 1) }));
        }
    }
}
