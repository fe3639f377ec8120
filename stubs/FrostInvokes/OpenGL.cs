// Stand-in for the FrostInvokes library, which can't be had here: the OpenGL calls BelbeTor makes,
// P/Invoked straight into the system's OpenGL, with OpenGL's own enum values. Nothing more.
using System;
using System.Drawing;
using System.Runtime.InteropServices;

namespace FrostInvokes
{
    public static class OpenGL
    {
        /// <summary>
        /// FrostInvokes.dll.config maps this name onto libGL.so.1 on Linux and the OpenGL framework
        /// on macOS.
        /// </summary>
        const string MyLibrary = "opengl32.dll";

        const uint GL_EXTENSIONS = 0x1F03;

        public const int GL_NEAREST = 0x2600;

        public enum TextureTarget : uint { Texture2D = 0x0DE1 }
        public enum PixelInternalFormat : int { Rgba = 0x1908 }
        public enum PixelFormat : uint { Bgra = 0x80E1 }
        public enum PixelType : uint { UnsignedByte = 0x1401, UnsignedInt8888Reversed = 0x8367 }
        public enum TextureParameterName : uint { TextureMagFilter = 0x2800, TextureMinFilter = 0x2801 }
        public enum ClearBufferMask : uint { ColorBufferBit = 0x4000 }
        public enum EnableCapp : uint { LineStipple = 0x0B24, DepthTest = 0x0B71, Blend = 0x0BE2, ScissorTest = 0x0C11, Texture2D = 0x0DE1 }
        public enum BlendingFactorSrc : uint { One = 1 }
        public enum BlendingFactorDest : uint { OneMinusSrcAlpha = 0x0303 }
        public enum PName : uint { AlphaBits = 0x0D55 }
        public enum MatrixMode : uint { Modelview = 0x1700, Projection = 0x1701 }
        public enum BeginMode : uint { Points = 0, Quads = 7 }
        public enum ArrayCap : uint { VertexArray = 0x8074, ColorArray = 0x8076 }
        public enum VertexPointerType : uint { Short = 0x1402 }
        public enum ColorPointerType : uint { UnsignedByte = 0x1401 }
        public enum All : uint { Nearest = 0x2600, Linear = 0x2601 }

        [DllImport(MyLibrary)] public static extern void glBindTexture(TextureTarget TheTarget, uint TheTexture);
        [DllImport(MyLibrary)] public static extern void glTexImage2D(TextureTarget TheTarget, int TheLevel, PixelInternalFormat TheInternalFormat, int TheWidth, int TheHeight, int TheBorder, PixelFormat TheFormat, PixelType TheType, IntPtr ThePixels);
        [DllImport(MyLibrary)] public static extern void glTexSubImage2D(TextureTarget TheTarget, int TheLevel, int TheX, int TheY, int TheWidth, int TheHeight, PixelFormat TheFormat, PixelType TheType, byte[] ThePixels);
        [DllImport(MyLibrary)] public static extern void glTexParameteri(TextureTarget TheTarget, TextureParameterName TheName, int TheValue);
        [DllImport(MyLibrary)] public static extern void glCopyTexSubImage2D(TextureTarget TheTarget, int TheLevel, int TheXOffset, int TheYOffset, int TheX, int TheY, int TheWidth, int TheHeight);
        [DllImport(MyLibrary)] public static extern void glReadPixels(int TheX, int TheY, int TheWidth, int TheHeight, PixelFormat TheFormat, PixelType TheType, byte[] ThePixels);
        [DllImport(MyLibrary)] public static extern void glClear(ClearBufferMask TheMask);
        [DllImport(MyLibrary)] public static extern void glEnable(EnableCapp TheCap);
        [DllImport(MyLibrary)] public static extern void glDisable(EnableCapp TheCap);
        [DllImport(MyLibrary)] public static extern void glEnableClientState(ArrayCap TheArray);
        [DllImport(MyLibrary)] public static extern void glDisableClientState(ArrayCap TheArray);
        [DllImport(MyLibrary)] public static extern void glBlendFunc(BlendingFactorSrc TheSource, BlendingFactorDest TheDestination);
        [DllImport(MyLibrary)] public static extern void glGetIntegerv(PName TheName, out int TheValue);
        [DllImport(MyLibrary)] public static extern void glViewport(int TheX, int TheY, int TheWidth, int TheHeight);
        [DllImport(MyLibrary)] public static extern void glScissor(int TheX, int TheY, int TheWidth, int TheHeight);
        [DllImport(MyLibrary)] public static extern void glMatrixMode(MatrixMode TheMode);
        [DllImport(MyLibrary)] public static extern void glLoadIdentity();
        [DllImport(MyLibrary)] public static extern void glOrtho(double TheLeft, double TheRight, double TheBottom, double TheTop, double TheNear, double TheFar);
        [DllImport(MyLibrary)] public static extern void glTranslated(double TheX, double TheY, double TheZ);
        [DllImport(MyLibrary)] public static extern void glBegin(BeginMode TheMode);
        [DllImport(MyLibrary)] public static extern void glEnd();
        [DllImport(MyLibrary)] public static extern void glTexCoord2d(double TheS, double TheT);
        [DllImport(MyLibrary)] public static extern void glVertex2d(double TheX, double TheY);
        [DllImport(MyLibrary)] public static extern void glVertex2i(int TheX, int TheY);
        [DllImport(MyLibrary)] public static extern void glVertexPointer(int TheSize, VertexPointerType TheType, int TheStride, IntPtr ThePointer);
        [DllImport(MyLibrary)] public static extern void glColorPointer(int TheSize, ColorPointerType TheType, int TheStride, IntPtr ThePointer);
        [DllImport(MyLibrary)] public static extern void glDrawArrays(BeginMode TheMode, int TheFirst, int TheCount);
        [DllImport(MyLibrary)] public static extern void glFlush();

        [DllImport(MyLibrary)] static extern void glGenTextures(int TheCount, out uint TheTexture);
        [DllImport(MyLibrary)] static extern void glDeleteTextures(int TheCount, ref uint TheTexture);
        [DllImport(MyLibrary, EntryPoint = "glClearColor")] static extern void glClearColorf(float TheRed, float TheGreen, float TheBlue, float TheAlpha);
        [DllImport(MyLibrary)] static extern void glColor4ub(byte TheRed, byte TheGreen, byte TheBlue, byte TheAlpha);
        [DllImport(MyLibrary)] static extern uint glGetError();
        [DllImport(MyLibrary)] static extern IntPtr glGetString(uint TheName);

        public static uint glGenerateTexture()
        {
            uint Texture;
            glGenTextures(1, out Texture);
            return Texture;
        }

        public static void glDeleteTexture(ref uint TheTexture)
        {
            glDeleteTextures(1, ref TheTexture);
        }

        public static void glClearColor(Color TheColor)
        {
            glClearColorf(TheColor.R / 255f, TheColor.G / 255f, TheColor.B / 255f, TheColor.A / 255f);
        }

        public static void glColor4(Color TheColor)
        {
            glColor4ub(TheColor.R, TheColor.G, TheColor.B, TheColor.A);
        }

        /// <summary>
        /// Throws on the first error OpenGL has recorded since the last check.
        /// </summary>
        public static void glCheckError()
        {
            uint Error = glGetError();
            if (Error != 0) throw new Exception("OpenGL error 0x" + Error.ToString("X4") + ".");
        }

        public static bool CheckIfExtensionSupported(string TheExtension)
        {
            string Extensions = Marshal.PtrToStringAnsi(glGetString(GL_EXTENSIONS));
            return Extensions != null && Array.IndexOf(Extensions.Split(' '), TheExtension) >= 0;
        }
    }
}
