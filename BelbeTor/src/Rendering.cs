/*
 * Manages square OpenGL textures and the sprites that mark regions of them. A Texture allocates
 * GPU storage when constructed and takes BGRA pixels through Update, which weights colour by alpha
 * before upload. It is freed by Delete or reallocated by Resize. A Sprite pairs a Texture with a
 * rectangle and rotation flags in readonly fields, and Flip returns a new Sprite instead of
 * changing one.
 */
using System;
using System.Drawing;
using System.Diagnostics;
using System.Runtime.CompilerServices;

using FrostInvokes;

namespace BelbeTor
{
    public class Sprite
    {
        public readonly Texture MyTexture;
        public readonly Rectangle MyLocation;
        public readonly SpriteRotation MyRotation;

        public int MyWidth
        {
            get
            {
                return MyLocation.Width;
            }
        }

        public int MyHeight
        {
            get
            {
                return MyLocation.Height;
            }
        }

        private Sprite(Texture TheTexture, Rectangle TheLocation, SpriteRotation TheRotation)
        {
            MyTexture = TheTexture;
            MyLocation = TheLocation;
            MyRotation = TheRotation;
        }
        
        public Sprite(Texture TheTexture, Rectangle TheLocation) : this(TheTexture, TheLocation, SpriteRotation.None)
        {
        }
        
        /// <summary>
        /// Keeps the same texture and rectangle but replaces the rotation rather than combining it.
        /// So flipping a FlipVertical sprite with FlipHorizontal gives FlipHorizontal alone.
        /// </summary>
        public static Sprite Flip(Sprite TheSprite, SpriteRotation TheRotation)
        {
            return new Sprite(TheSprite.MyTexture, TheSprite.MyLocation, TheRotation);
        }

        [Flags]
        public enum SpriteRotation
        {
            None                = 0, 
            FlipVertical        = 1 << 0,
            FlipHorizontal      = 1 << 1,
            Rotate90            = 1 << 2,
        }
    }

    public class Texture
    {
        public int MySize; // Width/height of texture

        internal uint MyTextureID; // For internal use only

        public Texture(int TheSize)
        {
            MySize = TheSize;

            GenerateTexture(TheSize, out MyTextureID);
        }

        /// <summary>
        /// A zero name from the generator is taken as failure and thrown before any binding. On
        /// success the new texture is left bound to Texture2D.
        /// </summary>
        public static void GenerateTexture(int TheSize, out uint TheTexture)
        {
            TheTexture = OpenGL.glGenerateTexture();

            if (TheTexture == 0)
            {
                throw new Exception("OpenGL failed to allocate a new " + TheSize + "x" + TheSize +
                                    " texture.");
            }

            OpenGL.glBindTexture(OpenGL.TextureTarget.Texture2D, TheTexture);
            // A null data pointer makes OpenGL reserve TheSize by TheSize storage without
            // uploading pixels, so the contents stay undefined until Update writes them.
            OpenGL.glTexImage2D(OpenGL.TextureTarget.Texture2D, 0, OpenGL.PixelInternalFormat.Rgba, TheSize, TheSize, 0,
                                OpenGL.PixelFormat.Bgra, Window.MyPixelType, IntPtr.Zero);

            OpenGL.glTexParameteri(OpenGL.TextureTarget.Texture2D, OpenGL.TextureParameterName.TextureMinFilter, OpenGL.GL_NEAREST);
            OpenGL.glTexParameteri(OpenGL.TextureTarget.Texture2D, OpenGL.TextureParameterName.TextureMagFilter, OpenGL.GL_NEAREST);
        }

        public void Update(Rectangle TheRectangle, byte[] TheBGRAPixels)
        {
            // A 2 by 3 rectangle needs exactly 24 bytes; a longer or shorter array is rejected,
            // not clipped.
            if (TheBGRAPixels.Length != 4 * TheRectangle.Width * TheRectangle.Height)
                throw new Exception("Insufficient pixels to update the specified rectangle.");

            // The window's blend adds the source colour in full, so the straight colour bytes are
            // weighted by their pixel's alpha here: B,G,R,A of 255,255,255,128 upload as
            // 128,128,128,128. The caller's array is left as it is.
            byte[] Premultiplied = new byte[TheBGRAPixels.Length];
            for (int i = 0; i < TheBGRAPixels.Length; i++)
                Premultiplied[i] = i % 4 == 3 ? TheBGRAPixels[i] : (byte)(TheBGRAPixels[i] * TheBGRAPixels[i - i % 4 + 3] / 255);

            OpenGL.glBindTexture(OpenGL.TextureTarget.Texture2D, MyTextureID);
            OpenGL.glTexSubImage2D(OpenGL.TextureTarget.Texture2D, 0, TheRectangle.Left, TheRectangle.Top,
                TheRectangle.Width, TheRectangle.Height, OpenGL.PixelFormat.Bgra,
                Window.MyPixelType, Premultiplied);
        }

        public void Delete()
        {
            Debug.Assert(MyTextureID != 0);

            OpenGL.glDeleteTexture(ref MyTextureID);
        }

        public void Resize(int TheNewSize)
        {
            // Deleting first discards the old pixels, since the new storage starts undefined. If
            // generation throws, MySize keeps the old value.
            Delete();
            GenerateTexture(TheNewSize, out MyTextureID);
            MySize = TheNewSize;
        }
    }
}
