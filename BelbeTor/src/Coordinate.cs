using System.Runtime.InteropServices;

namespace BelbeTor
{
    /// <summary>
    /// One point for DrawPoints, read by OpenGL as a tightly packed pair of 16-bit values.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct Coordinate
    {
        public short MyX;
        public short MyY;
    }

    /// <summary>
    /// One point's colour for DrawPoints, read by OpenGL as three tightly packed bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct CoordinateColor
    {
        public byte MyR;
        public byte MyG;
        public byte MyB;
    }
}
