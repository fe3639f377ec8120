using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace BelbeTor
{
    /// <summary>
    /// Reads a bitmap's pixels straight from its locked bits, much faster than Bitmap.GetPixel. The
    /// bitmap stays locked until Unlock is called.
    /// </summary>
    public class FastPixelEditor
    {
        readonly Bitmap MyBitmap;
        readonly BitmapData MyData;

        public FastPixelEditor(Bitmap TheBitmap)
        {
            MyBitmap = TheBitmap;
            MyData = TheBitmap.LockBits(new Rectangle(0, 0, TheBitmap.Width, TheBitmap.Height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
        }

        /// <summary>
        /// Each pixel is one 32-bit ARGB value, rows MyData.Stride bytes apart.
        /// </summary>
        public Color GetPixel(int TheX, int TheY)
        {
            return Color.FromArgb(Marshal.ReadInt32(MyData.Scan0, TheY * MyData.Stride + 4 * TheX));
        }

        public void Unlock()
        {
            MyBitmap.UnlockBits(MyData);
        }
    }
}
