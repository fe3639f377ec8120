/*
 * Wraps a platform-specific native window with an OpenGL 2D renderer that draws a low-resolution
 * scene and shows it enlarged by an integer factor. The constructor picks the native backend,
 * creates the window with the update and render callbacks and the shared event queue, then sets up
 * GL state and offscreen textures. On each render callback, the render delegate is called once per
 * stage; the output of the doubling stages is copied from the back buffer into textures and then
 * drawn back enlarged. The drawing helpers, sprite atlas loading and pixel conversion all use the
 * same texture-coordinate and BGRA byte conventions.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Reflection;

using System.IO;
using System.Collections.Generic;

using FrostInvokes;
using static FrostInvokes.OpenGL;

namespace BelbeTor
{
    /// <summary>
    /// Owns the native window, the GL render state, the offscreen doubling textures and the
    /// name-to-sprite table filled by UploadAtlas.
    /// </summary>
    public class Window
    {
        /// <summary>
        /// The bool result tells OnRenderFrame whether the stage drew anything; for the two
        /// doubling stages, true means the back buffer is copied into a texture and cleared.
        /// </summary>
        public delegate bool RenderTick(double TheSeconds, RenderStage TheStage);

        /// <summary>
        /// When texture extenstions return true, they use PixelType.UnsignedInt8888Reversed.  When false, they use PixelType.UnsignedByte
        /// </summary>
        const string MyExtPackedPixelsExtension = "GL_EXT_packed_pixels";
        /// <summary>
        /// If either this extension or the EXT one is reported, Initialize picks the packed pixel
        /// type and allows advanced rendering.
        /// </summary>
        const string MyApplePackedPixelsExtension = "GL_APPLE_packed_pixels";
        /// <summary>
        /// Added to the modelview matrix by SetProjection and again after a linear stretch in
        /// CopyFromOffscreen, so every normal draw is shifted by this fraction of a pixel.
        /// </summary>
        const double MyTranslateAmount = 0.375;

        /// <summary>
        /// Integer enlargement factor between logical pixels and window pixels; the window sizes,
        /// the offscreen copy sizes and the enlarged destination rectangles are all derived from
        /// it.
        /// </summary>
        public const int MyScale = 2;

        /// <summary>
        /// How many updates per second we perform.  Set it to a high value or 0 to get an unthrottled update function.
        /// </summary>
        public const double MyFPS = 32.0;


        /// <summary>
        /// We proxy to the platform specific window class.
        /// </summary>
        NativeWindow MyWindow;
        /// <summary>
        /// We need to store this in case we want to enforce it while user drags window resizer.
        /// </summary>
        readonly Size MyMinimumSize;
        /// <summary>
        /// The offscreen buffer that will be pixel doubled on screen.  This buffer is power of 2 pixels wide in its largest dimention.
        /// </summary>
        public Texture MyScaledTexture;
        /// <summary>
        /// As the scaled texture precision known issues, no point attempting to fix it.  Just give a separate buffer for things to be rendered for 100% scale.
        /// </summary>
        public Texture MyStretchableTexture;
        /// <summary>
        /// Only created when MySupportsAdvancedRendering is true; otherwise it stays null and the
        /// overlay stage is never run.
        /// </summary>
        public Texture MyScaledOverlayTexture;

        /// <summary>
        /// Static, so it is set by whichever Window most recently ran Initialize.
        /// </summary>
        public static PixelType MyPixelType;

        /// <summary>
        /// Runs once, from the static field initializer below. It loads an embedded test image and
        /// reads its first pixel.
        /// </summary>
        private static bool EnvironmentUsesPremultipliedAlpha()
        {
			// The image is read from the manifest resource named here, so that resource must be
			// embedded in this assembly.
			Bitmap Test = new Bitmap(Assembly.GetExecutingAssembly().GetManifestResourceStream("BelbeTor.PremultTest.png"));
            FastPixelEditor Lock = new FastPixelEditor(Test);
            Color PixelValue = Lock.GetPixel(0, 0);
            Lock.Unlock();
            
            // Only the exact value (255, 255, 255, 127) counts as straight alpha. Any other value
            // is treated as a sign that the bitmap loader premultiplied the colours.
            return !(PixelValue.R == 255 && PixelValue.G == 255 && PixelValue.B == 255 && PixelValue.A == 127);
        }

        /// <summary>
        /// We encode whether or not this environment premultiplies (ie X11 or Cocoa)
        /// </summary>
        static readonly bool MyBitmapIsPremultiplied = EnvironmentUsesPremultipliedAlpha();
        /// <summary>
        /// Allows us to look up a loaded sprite atlas entry by its string name.
        /// </summary>
        readonly Dictionary<string, Sprite> MySpriteNames = new Dictionary<string, Sprite>();

        /// <summary>
        /// We call this when the platform requests a render.
        /// </summary>
        public RenderTick OnRender = null;
        /// <summary>
        /// When we're throttling updates, this is how often the update is called per second.
        /// </summary>
        public GameTick OnUpdate = null;
        

        /// <summary>
        /// This is how events get transfered from windowing system to running app.
        /// </summary>
        public readonly Queue<PipeMessage> MyEvents = new Queue<PipeMessage>();
		
        /// <summary>
        /// TheMinimumSize is in logical pixels; the native window starts at that size times
        /// MyScale.
        /// </summary>
        public Window(Size TheMinimumSize, string TheTitle, Icon TheIcon)
        {
            MyMinimumSize = TheMinimumSize;

            // Checking for this framework file comes before the platform check, so a machine that
            // has it gets the Cocoa backend whatever PlatformID reports.
            if (File.Exists("/System/Library/Frameworks/Cocoa.framework/Cocoa")) MyWindow = new CocoaWindow();
            else switch (Environment.OSVersion.Platform)
            {
            	case PlatformID.Unix:
            	case PlatformID.MacOSX:
            	// The value 128 cast to PlatformID is grouped with Unix and MacOSX and also gets
            	// the Xlib backend.
            	case (PlatformID)128:
            		MyWindow = new XlibWindow();
            		break;
                default:
                    // Any other platform loads the WinForms backend by reflection, so that
                    // assembly and its BelbeTor.WindowsWindow type must be available at run time.
                    Assembly LibAssembly = Assembly.Load("BelbeTor.WinForms");
                    Type WindowType = LibAssembly.GetType("BelbeTor.WindowsWindow");
                    MyWindow = Activator.CreateInstance(WindowType) as NativeWindow;
                    break;
            }

            // Hands over the frame callbacks and the MyEvents queue, so the native window drives
            // both updates and rendering and posts input into the queue.
            MyWindow.CreateWindow(TheMinimumSize.Width * MyScale, TheMinimumSize.Height * MyScale, TheTitle, OnUpdateFrame, OnRenderFrame, MyEvents);
            
            // Runs after CreateWindow because it issues OpenGL calls and queries.
            Initialize();
        }

        /// <summary>
        /// Logical width: the client width divided by MyScale, rounded up, but never below the
        /// minimum width. Example: a client 1000 wide gives 500, which is raised to a minimum of
        /// 640.
        /// </summary>
        public int MyWidth
        {
            get
            {
                int Width;
                if (MyWindow.MyClientSizeWidth % MyScale == 0) Width = MyWindow.MyClientSizeWidth / MyScale;
                else Width = MyWindow.MyClientSizeWidth / MyScale + 1;
                
                // Unlike MyPixW, this is clamped to the minimum, so the two can differ when the
                // window is smaller than its minimum.
                return Width < MyMinimumSize.Width ? MyMinimumSize.Width : Width;
            }
        }

        /// <summary>
        /// Logical height, found the same way as MyWidth: divide by MyScale, round up, then raise
        /// to the minimum height.
        /// </summary>
        public int MyHeight
        {
            get
            {
                int Height;
                if (MyWindow.MyClientSizeHeight % MyScale == 0) Height = MyWindow.MyClientSizeHeight / MyScale;
                else Height = MyWindow.MyClientSizeHeight / MyScale + 1;

                return Height < MyMinimumSize.Height ? MyMinimumSize.Height : Height;
            }
        }

        /// <summary>
        /// Forwards the native update tick to OnUpdate; it does nothing while no handler is set.
        /// </summary>
        void OnUpdateFrame(double TheSeconds)
        {
            if (OnUpdate != null) OnUpdate(TheSeconds);
        }

        /// <summary>
        /// True only when the framebuffer has alpha bits and a packed-pixels extension exists. It
        /// gates the overlay texture and the two extra render stages.
        /// </summary>
        public bool MySupportsAdvancedRendering;
        /// <summary>
        /// Draws one frame in stages. Each doubling stage draws at 1:1 in the top-left PixW by PixH
        /// area and is copied into a texture. The back buffer is cleared, and the textures are
        /// drawn back at MyScale size, with the raw stage drawn between the base layer and the
        /// overlay.
        /// </summary>
        void OnRenderFrame(double TheSeconds)
        {
            int PixW = MyPixW;
            int PixH = MyPixH;
            // A fully transparent clear colour, so any area cleared between stages adds nothing
            // under premultiplied blending.
            Color BackColor = Color.FromArgb(0, 0, 0, 0);

            // Redone each frame so that viewport and projection follow the current client size
            // after a resize.
            SetProjection();
            // Grows the textures before copying into them, because CopyToOffscreen requires the
            // copy size to fit inside the texture.
            CheckIfWeNeedToResizeOffscreenBuffer(MyScaledTexture);
            if (MySupportsAdvancedRendering) CheckIfWeNeedToResizeOffscreenBuffer(MyScaledOverlayTexture);
            bool HasRendered = false;
            // The assignment inside the condition records whether the base stage drew, which later
            // decides whether the scaled texture is drawn back.
            if (OnRender != null && (HasRendered = OnRender(TheSeconds, RenderStage.PixelDoubling)))
            {
                // Captures the logical-resolution frame from the back buffer into MyScaledTexture
                // before it is cleared for the next stage.
                CopyToOffscreen (new Size(PixW, PixH), MyScaledTexture);
                //Clear the backbuffer so AddAlpha works as intended.
                //May not be needed if my projection is right
                OpenGL.glCheckError();
                OpenGL.glClearColor(BackColor);
                OpenGL.glClear(ClearBufferMask.ColorBufferBit);
            }
            bool HasRenderedAlpha = false;
            // The overlay stage runs only with advanced rendering, because its copy keeps alpha
            // and needs alpha bits in the framebuffer.
            if (OnRender != null && MySupportsAdvancedRendering && (HasRenderedAlpha = OnRender(TheSeconds, RenderStage.PixelDoublingOverlay)))
            {
                CopyToOffscreen(new Size(PixW, PixH), MyScaledOverlayTexture);
                //Clear the backbuffer so AddAlpha works as intended.
                //May not be needed if my projection is right
                OpenGL.glCheckError();
                OpenGL.glClearColor(BackColor);
                OpenGL.glClear(ClearBufferMask.ColorBufferBit);
            }

            // Draws the captured base layer enlarged by MyScale over the client area; for example,
            // PixW 400 gives a destination 800 wide.
            if (HasRendered) CopyFromOffscreen (new Size(PixW, PixH), MyScaledTexture, new Rectangle(0, 0, PixW * MyScale, PixH * MyScale), false);
			if (OnRender != null && MySupportsAdvancedRendering)
			{
				// Draws straight into the back buffer at full window resolution, between the
				// enlarged base layer and the enlarged overlay; its return value is ignored.
				OnRender(TheSeconds, RenderStage.RawPostDoublingPreOverlay);
                if (HasRenderedAlpha) CopyFromOffscreen(new Size(PixW, PixH), MyScaledOverlayTexture, new Rectangle(0, 0, PixW * MyScale, PixH * MyScale), false);
            }

            MyWindow.SwapBuffers();

            // Clears after the swap so the next frame's first stage starts from a transparent
            // buffer.
            OpenGL.glCheckError();
            OpenGL.glClearColor(BackColor);
            OpenGL.glClear(ClearBufferMask.ColorBufferBit);
        }

        /// <summary>
        /// Sets the GL state that all drawing helpers assume: no depth test, 2D texturing on by
        /// default, and blending enabled.
        /// </summary>
        void Initialize()
        {
			OpenGL.glDisable (EnableCapp.DepthTest);
			OpenGL.glEnable (EnableCapp.Texture2D);

			OpenGL.glEnable(EnableCapp.LineStipple);

            OpenGL.glEnable(EnableCapp.Blend);
            // Source factor One with one-minus-source-alpha is the premultiplied-alpha blend
            // equation.
            OpenGL.glBlendFunc (BlendingFactorSrc.One, BlendingFactorDest.OneMinusSrcAlpha);
            
            bool SupportsPackedPixels = OpenGL.CheckIfExtensionSupported(MyExtPackedPixelsExtension) || OpenGL.CheckIfExtensionSupported(MyApplePackedPixelsExtension);
            // The chosen type is stored in the static MyPixelType for the texture code.
            MyPixelType = SupportsPackedPixels ? PixelType.UnsignedInt8888Reversed : PixelType.UnsignedByte;

            int AlphaBits;
            // Queries the alpha bits of the current framebuffer; the overlay copy needs them to
            // keep transparency.
            OpenGL.glGetIntegerv(PName.AlphaBits, out AlphaBits);

            MySupportsAdvancedRendering = AlphaBits > 0 && SupportsPackedPixels;
            SetProjection();
            
            // Starts at 512; CheckIfWeNeedToResizeOffscreenBuffer grows it to the next power of
            // two when the logical size needs more.
            MyScaledTexture = new Texture(512);

            MyStretchableTexture = new Texture(512);
            
            CheckIfWeNeedToResizeOffscreenBuffer (MyScaledTexture);
            if (MySupportsAdvancedRendering)
            {
                MyScaledOverlayTexture = new Texture(512);
                CheckIfWeNeedToResizeOffscreenBuffer(MyScaledOverlayTexture);
            }
        }

        /// <summary>
        /// Sets up a pixel-exact orthographic projection with the origin at the top-left, because
        /// top and bottom are passed as 0 and the height. Then it resets the modelview and applies
        /// the fixed sub-pixel offset.
        /// </summary>
        void SetProjection()
        {
            OpenGL.glViewport(0, 0, MyWindow.MyClientSizeWidth, MyWindow.MyClientSizeHeight);

            OpenGL.glMatrixMode (MatrixMode.Projection);
            OpenGL.glLoadIdentity ();
            OpenGL.glOrtho (0.0, MyWindow.MyClientSizeWidth, MyWindow.MyClientSizeHeight, 0.0, -1.0, +1.0);

            OpenGL.glMatrixMode (MatrixMode.Modelview);
            OpenGL.glLoadIdentity ();
            OpenGL.glTranslated (MyTranslateAmount, MyTranslateAmount, 0.0);
        }

        /// <summary>
        /// Exchanges two values in place; used for texture coordinates and corner colours when
        /// flipping.
        /// </summary>
        static void Swap<T>(ref T TheA, ref T TheB)
        {
            T C = TheA;
            TheA = TheB;
            TheB = C;
        }

        /// <summary>
        /// x &amp; (x - 1) clears the lowest set bit, so it is zero only for powers of two; zero
        /// itself is excluded first.
        /// </summary>
        static bool IsPowerOfTwo(ulong x)
        {
            return (x != 0) && ((x & (x - 1)) == 0);
        }

        /// <summary>
        /// Integer ceiling division for non-negative inputs. Example: 801 and 2 give (801 + 1) / 2
        /// = 401.
        /// </summary>
        static int IntegerRoundUp(int TheNumerator, int TheDenominator)
        {
            return (TheNumerator + (TheDenominator - 1)) / TheDenominator;
        }

        /// <summary>
        /// Hands control to the native window's loop, which drives OnUpdateFrame and OnRenderFrame.
        /// </summary>
        public void Run() { MyWindow.Run(); }
        
        public void Close() { MyWindow.Close(); }
        
        public void SetClipboard(string TheText) { MyWindow.SetClipboard(TheText); }
        
        public string GetClipboard() { return MyWindow.GetClipboard(); }
        
        public bool MyIsFullScreen { get { return MyWindow.MyIsFullScreen; } }
        
        public void ToggleFullscreen() { MyWindow.ToggleFullscreen(); }
        
        public void SetCursor(Cursors TheCursor) { MyWindow.SetCursor(TheCursor); }

        public bool Screenshot(string TheSaveLocation) { return MyWindow.Screenshot(TheSaveLocation); }
        
        /// <summary>
        /// Turns scissoring on for a rectangle in top-left window coordinates. Only an all-zero
        /// Rectangle turns it off, because Rectangle.IsEmpty requires every field to be zero.
        /// </summary>
        public void SetClip(Rectangle TheRectangle)
        {
            if (TheRectangle.IsEmpty) OpenGL.glDisable (EnableCapp.ScissorTest);
            else {
                OpenGL.glEnable (EnableCapp.ScissorTest);
                // GL scissor boxes start at the bottom-left, so the y value is flipped. Example:
                // client height 600 and a rectangle from top 100 to bottom 150 give y = 450.
                OpenGL.glScissor (TheRectangle.Left, MyWindow.MyClientSizeHeight - TheRectangle.Bottom, TheRectangle.Width, TheRectangle.Height);
                OpenGL.glCheckError();
            }
        }


        /// <summary>
        /// Logical size of the area a doubling stage draws into, rounded up so an odd client size
        /// still covers the last window pixel.
        /// </summary>
        int MyPixW { get { return IntegerRoundUp(MyWindow.MyClientSizeWidth, MyScale); } }
        int MyPixH { get { return IntegerRoundUp(MyWindow.MyClientSizeHeight, MyScale); } }

        /// <summary>
        /// Grows the texture to the smallest power of two at least as large as the larger logical
        /// dimension; it never shrinks. Example: PixW 700 and PixH 400 on a 512 texture give 1024.
        /// </summary>
        void CheckIfWeNeedToResizeOffscreenBuffer (Texture TheTexture)
        {
            int MaxWidth = Math.Max(MyPixW, MyPixH);
			if (MaxWidth > TheTexture.MySize)
			{
                int Candidate;
                // Empty loop body: it doubles the candidate until it reaches or passes MaxWidth.
                for (Candidate = 1; Candidate < MaxWidth; Candidate *= 2);

				TheTexture.Resize(Candidate);
                OpenGL.glCheckError();
			}
        }
        
        /// <summary>
        /// Draws the TheSource part of a sprite, given relative to the sprite's atlas location,
        /// into TheDestination, tinted by TheModulation. It applies the sprite's flip and 90-degree
        /// rotation flags.
        /// </summary>
        public void Draw(Sprite TheSprite, Rectangle TheSource, Rectangle TheDestination, Color TheModulation)
        {
            int TextureSize = TheSprite.MyTexture.MySize;
            OpenGL.glBindTexture(TextureTarget.Texture2D, TheSprite.MyTexture.MyTextureID);

            OpenGL.glBegin(BeginMode.Quads);

            double Left = TheDestination.Left;
            double Top = TheDestination.Top;
            // Atlas pixel positions become 0..1 texture coordinates. Example: a sprite at left 64
            // in a 512 texture with source left 0 gives 0.125.
            double Lft = (double)(TheSprite.MyLocation.Left + TheSource.Left) / TextureSize;
            double Tp = (double)(TheSprite.MyLocation.Top + TheSource.Top) / TextureSize;

            double Right = TheDestination.Right;
            double Rgt = (double)(TheSprite.MyLocation.Left + TheSource.Right) / TextureSize;
            double Bottom = TheDestination.Bottom;
            double Btm = (double)(TheSprite.MyLocation.Top + TheSource.Bottom) / TextureSize;

            //Handle rotations
            Sprite.SpriteRotation Rotation = TheSprite.MyRotation;
            //We simply apply rotations as an ordered sum.
            if ((Rotation & Sprite.SpriteRotation.Rotate90) == Sprite.SpriteRotation.Rotate90)
            {
                // With Rotate90 set, the horizontal and vertical flips swap roles and are then
                // both toggled. Plain Rotate90 therefore ends as Rotate90 plus both flips, and
                // Rotate90 with FlipHorizontal ends unchanged.
                bool FlipH = (Rotation & Sprite.SpriteRotation.FlipHorizontal) == Sprite.SpriteRotation.FlipHorizontal;
                bool FlipV = (Rotation & Sprite.SpriteRotation.FlipVertical) == Sprite.SpriteRotation.FlipVertical;
                Rotation = Sprite.SpriteRotation.Rotate90;
                
                if (FlipH) Rotation |= Sprite.SpriteRotation.FlipVertical;
                if (FlipV) Rotation |= Sprite.SpriteRotation.FlipHorizontal;

                Rotation ^= Sprite.SpriteRotation.FlipHorizontal;   //XOR our FlipH
                Rotation ^= Sprite.SpriteRotation.FlipVertical;     //XOR our FlipV
            }
            //We need to branch order since these rotations are handled weird
            if ((Rotation & Sprite.SpriteRotation.FlipVertical) == Sprite.SpriteRotation.FlipVertical) Swap(ref Tp, ref Btm);
            if ((Rotation & Sprite.SpriteRotation.FlipHorizontal) == Sprite.SpriteRotation.FlipHorizontal) Swap(ref Lft, ref Rgt);
            
            // The modulation colour is set once and applies to all four vertices.
            OpenGL.glColor4(TheModulation);
            //90 Rotation
            if ((Rotation & Sprite.SpriteRotation.Rotate90) == Sprite.SpriteRotation.Rotate90)
            {
                // In the rotated layout, the row at Tp lies along the destination's left edge and
                // the column at Lft along its bottom edge. The destination rectangle is used as
                // given, without swapping its width and height.
                OpenGL.glTexCoord2d(Lft, Tp);
                OpenGL.glVertex2d(Left, Bottom);

                OpenGL.glTexCoord2d(Rgt, Tp);
                OpenGL.glVertex2d(Left, Top);

                OpenGL.glTexCoord2d(Rgt, Btm);
                OpenGL.glVertex2d(Right, Top);

                OpenGL.glTexCoord2d(Lft, Btm);
                OpenGL.glVertex2d(Right, Bottom);
            }
            //Normal rendering
            else
            {
                // Vertices are emitted bottom-left, top-left, top-right, bottom-right. Each gets
                // the matching corner of the texture rectangle.
                OpenGL.glTexCoord2d(Lft, Btm);
                OpenGL.glVertex2d(Left, Bottom);

                OpenGL.glTexCoord2d(Lft, Tp);
                OpenGL.glVertex2d(Left, Top);

                OpenGL.glTexCoord2d(Rgt, Tp);
                OpenGL.glVertex2d(Right, Top);

                OpenGL.glTexCoord2d(Rgt, Btm);
                OpenGL.glVertex2d(Right, Bottom);
            }

            OpenGL.glEnd();
        }

        /// <summary>
        /// Like the single-colour Draw, but with one colour per corner. Only the flip bits of the
        /// sprite's rotation are consulted here.
        /// </summary>
        public void Draw(Sprite TheSprite, Rectangle TheSource, Rectangle TheDestination, Color TheTopLeft, Color TheBottomLeft, Color TheTopRight, Color TheBottomRight)
        {
            int TextureSize = TheSprite.MyTexture.MySize;
            OpenGL.glBindTexture(TextureTarget.Texture2D, TheSprite.MyTexture.MyTextureID);

            OpenGL.glBegin(BeginMode.Quads);

            double Left = TheDestination.Left;
            double Top = TheDestination.Top;
            double Lft = (double)(TheSprite.MyLocation.Left + TheSource.Left) / TextureSize;
            double Tp = (double)(TheSprite.MyLocation.Top + TheSource.Top) / TextureSize;

            double Right = TheDestination.Right;
            double Rgt = (double)(TheSprite.MyLocation.Left + TheSource.Right) / TextureSize;
            double Bottom = TheDestination.Bottom;
            double Btm = (double)(TheSprite.MyLocation.Top + TheSource.Bottom) / TextureSize;

            if ((TheSprite.MyRotation & Sprite.SpriteRotation.FlipVertical) == Sprite.SpriteRotation.FlipVertical)
            {
                Swap(ref Tp, ref Btm);
                // The corner colours are swapped together with the texture coordinates. Each
                // colour therefore stays with the same corner of the sprite image rather than of
                // the destination.
                Swap(ref TheTopLeft, ref TheBottomLeft);
                Swap(ref TheTopRight, ref TheBottomRight);
            }
            if ((TheSprite.MyRotation & Sprite.SpriteRotation.FlipHorizontal) == Sprite.SpriteRotation.FlipHorizontal)
            {
                Swap(ref Lft, ref Rgt);
                Swap(ref TheTopLeft, ref TheTopRight);
                Swap(ref TheBottomLeft, ref TheBottomRight);
            }

            OpenGL.glColor4(TheBottomLeft);
            OpenGL.glTexCoord2d(Lft, Btm);
            OpenGL.glVertex2d(Left, Bottom);

            OpenGL.glColor4(TheTopLeft);
            OpenGL.glTexCoord2d(Lft, Tp);
            OpenGL.glVertex2d(Left, Top);

            OpenGL.glColor4(TheTopRight);
            OpenGL.glTexCoord2d(Rgt, Tp);
            OpenGL.glVertex2d(Right, Top);

            OpenGL.glColor4(TheBottomRight);
            OpenGL.glTexCoord2d(Rgt, Btm);
            OpenGL.glVertex2d(Right, Bottom);

            OpenGL.glEnd();
        }

        /// <summary>
        /// Fills with a flat colour. Texturing is turned off around the quad so the bound texture
        /// does not tint it, and turned back on because the other draw calls expect it on.
        /// </summary>
        public void FillRectangle(Rectangle TheRectangle, Color TheColor)
        {
            // A zero-sized rectangle returns before any GL state changes.
            if (TheRectangle.Width == 0 || TheRectangle.Height == 0) return;
			OpenGL.glDisable (EnableCapp.Texture2D);
            OpenGL.glBegin(BeginMode.Quads);

            //Left, Top
            OpenGL.glColor4(TheColor);
            OpenGL.glVertex2i(TheRectangle.Left, TheRectangle.Top);

            //Right, Top
            OpenGL.glVertex2i(TheRectangle.Right, TheRectangle.Top);

            //Right, Bottom
            OpenGL.glVertex2i(TheRectangle.Right, TheRectangle.Bottom);

            //Left, Bottom
            OpenGL.glVertex2i(TheRectangle.Left, TheRectangle.Bottom);

            OpenGL.glEnd();
            OpenGL.glCheckError();
			OpenGL.glEnable (EnableCapp.Texture2D);
        }

        /// <summary>
        /// The colour parameter order here is top-left, top-right, bottom-left, bottom-right, which
        /// differs from the per-corner Draw overload.
        /// </summary>
        public void FillRectangle(Rectangle TheRectangle, Color TheTopLeft, Color TheTopRight, Color TheBottomLeft, Color TheBottomRight)
        {
            if (TheRectangle.Width == 0 || TheRectangle.Height == 0) return;
			OpenGL.glDisable (EnableCapp.Texture2D);
            OpenGL.glBegin(BeginMode.Quads);

            //Left, Top
            OpenGL.glColor4(TheTopLeft);
            OpenGL.glVertex2i(TheRectangle.Left, TheRectangle.Top);

            //Right, Top
            OpenGL.glColor4(TheTopRight);
            OpenGL.glVertex2i(TheRectangle.Right, TheRectangle.Top);

            //Right, Bottom
            OpenGL.glColor4(TheBottomRight);
            OpenGL.glVertex2i(TheRectangle.Right, TheRectangle.Bottom);

            //Left, Bottom
            OpenGL.glColor4(TheBottomLeft);
            OpenGL.glVertex2i(TheRectangle.Left, TheRectangle.Bottom);

            OpenGL.glEnd();
            OpenGL.glCheckError();
			OpenGL.glEnable (EnableCapp.Texture2D);
        }

        /// <summary>
        /// Draws the first TheLength entries of TheCoordinates as single points in one colour. The
        /// array is pinned so the garbage collector cannot move it while GL reads it through the
        /// pointer.
        /// </summary>
        public void DrawPoints(Coordinate[] TheCoordinates, Color TheColor, int TheLength)
        {
            GCHandle Handle = GCHandle.Alloc(TheCoordinates, GCHandleType.Pinned);
			
			
            OpenGL.glDisable(EnableCapp.Texture2D);
            OpenGL.glEnableClientState(ArrayCap.VertexArray);

            OpenGL.glColor4(TheColor);
            // Each Coordinate is read as two tightly packed 16-bit integers, with a stride of 0.
            OpenGL.glVertexPointer(2, VertexPointerType.Short, 0, Handle.AddrOfPinnedObject());
            OpenGL.glDrawArrays(BeginMode.Points, 0, TheLength);
            OpenGL.glCheckError();
			
            OpenGL.glDisableClientState (ArrayCap.VertexArray);
            OpenGL.glEnable (EnableCapp.Texture2D);
			
            OpenGL.glFlush ();
            // The handle is released only after the draw and flush, so the pin covers the whole
            // time GL uses the pointer.
            Handle.Free();
        }
        
        /// <summary>
        /// Draws every coordinate with its own colour. Both arrays are pinned, and the colour array
        /// should hold at least as many entries as there are coordinates.
        /// </summary>
        public void DrawPoints(Coordinate[] TheCoordinates, CoordinateColor[] TheCoordColors)
        {
            GCHandle Handle = GCHandle.Alloc(TheCoordinates, GCHandleType.Pinned);
            GCHandle ColorHandle = GCHandle.Alloc (TheCoordColors, GCHandleType.Pinned);
            OpenGL.glDisable (EnableCapp.Texture2D);
            OpenGL.glEnableClientState (ArrayCap.ColorArray);
            OpenGL.glEnableClientState (ArrayCap.VertexArray);
            
            // Each CoordinateColor is read as three unsigned bytes with no alpha.
            OpenGL.glColorPointer (3, ColorPointerType.UnsignedByte, 0, ColorHandle.AddrOfPinnedObject());
            OpenGL.glVertexPointer(2, VertexPointerType.Short, 0, Handle.AddrOfPinnedObject());
            
            // The count comes from the coordinate array alone.
            OpenGL.glDrawArrays (BeginMode.Points, 0, TheCoordinates.Length);
            OpenGL.glCheckError();
            
            OpenGL.glDisableClientState (ArrayCap.VertexArray);
            OpenGL.glDisableClientState (ArrayCap.ColorArray);
            OpenGL.glEnable (EnableCapp.Texture2D);
            OpenGL.glFlush ();
            
            Handle.Free();
            ColorHandle.Free();
        }

        /// <summary>
        /// The overloads below fill in defaults for the main Draw: the whole sprite as the source,
        /// a destination the size of the source, and white modulation, which leaves texture colours
        /// unchanged.
        /// </summary>
        public void Draw(Sprite TheBitmap, int TheX, int TheY) { Draw(TheBitmap, new Rectangle(0, 0, TheBitmap.MyWidth, TheBitmap.MyHeight), new Rectangle(TheX, TheY, TheBitmap.MyWidth, TheBitmap.MyHeight), Color.White); }
        public void Draw(Sprite TheBitmap, Rectangle TheDestination) { Draw(TheBitmap, new Rectangle(0, 0, TheBitmap.MyWidth, TheBitmap.MyHeight), TheDestination, Color.White); }
        public void Draw(Sprite TheBitmap, Rectangle TheSource, int TheX, int TheY) { Draw(TheBitmap, TheSource, new Rectangle(TheX, TheY, TheSource.Width, TheSource.Height), Color.White); }
        public void Draw(Sprite TheBitmap, Rectangle TheSource, Rectangle TheDestination) { Draw(TheBitmap, TheSource, TheDestination, Color.White); }

        public void Draw(Sprite TheBitmap, int TheX, int TheY, Color TheModulation) { Draw(TheBitmap, new Rectangle(0, 0, TheBitmap.MyWidth, TheBitmap.MyHeight), new Rectangle(TheX, TheY, TheBitmap.MyWidth, TheBitmap.MyHeight), TheModulation); }
        public void Draw(Sprite TheBitmap, Rectangle TheDestination, Color TheModulation) { Draw(TheBitmap, new Rectangle(0, 0, TheBitmap.MyWidth, TheBitmap.MyHeight), TheDestination, TheModulation); }
        public void Draw(Sprite TheBitmap, Rectangle TheSource, int TheX, int TheY, Color TheModulation) { Draw(TheBitmap, TheSource, new Rectangle(TheX, TheY, TheSource.Width, TheSource.Height), TheModulation); }
        
        /// <summary>
        /// Both end rows are included. Example: Y1 4 and Y2 10 give a one-wide rectangle from 4
        /// that is 7 tall.
        /// </summary>
        public void DrawVerticalLine (int TheX, int TheY1, int TheY2, Color TheColor)
        {
            int Top = Math.Min(TheY1, TheY2);
            int Distance = 1 + Math.Abs(TheY2 - TheY1);
            FillRectangle(new Rectangle(TheX, Top, 1, Distance), TheColor);
        }
        
        public void DrawVerticalLine (int TheX, int TheY1, int TheY2, Color TheColor1, Color TheColor2)
        {
            int Top = Math.Min(TheY1, TheY2);
            int Distance = 1 + Math.Abs(TheY2 - TheY1);
            // Swapping when the ends are given in reverse keeps TheColor1 at TheY1. Example: Y1 10
            // and Y2 4 put TheColor1 on the bottom row, y 10.
            if (TheY2 < TheY1) Swap(ref TheColor1, ref TheColor2);
            // In FillRectangle's order this gives TheColor1 on both top corners and TheColor2 on
            // both bottom corners.
            FillRectangle(new Rectangle(TheX, Top, 1, Distance), TheColor1, TheColor1, TheColor2, TheColor2);
        }
        
        public void DrawHorizontalLine (int TheX1, int TheX2, int TheY, Color TheColor)
        {
            int Left = Math.Min(TheX1, TheX2);
            int Distance = 1 + Math.Abs(TheX2 - TheX1);
            FillRectangle(new Rectangle(Left, TheY, Distance, 1), TheColor);
        }
        
        public void DrawHorizontalLine (int TheX1, int TheX2, int TheY, Color TheColor1, Color TheColor2)
        {
            int Left = Math.Min(TheX1, TheX2);
            int Distance = 1 + Math.Abs(TheX2 - TheX1);
            if (TheX2 < TheX1) Swap(ref TheColor1, ref TheColor2);
            // In FillRectangle's order this gives TheColor1 on the left corners and TheColor2 on
            // the right corners.
            FillRectangle(new Rectangle(Left, TheY, Distance, 1), TheColor1, TheColor2, TheColor1, TheColor2);
        }

        public void DrawPoints(Coordinate[] TheCoordinates, Color TheColor) { DrawPoints(TheCoordinates, TheColor, TheCoordinates.Length); }
        
        /// <summary>
        /// Draws a one-pixel outline inside TheRectangle. The vertical sides cover the full height
        /// and the horizontal sides stop short of the corners, so no pixel is drawn twice. Example:
        /// (0, 0, 10, 5) gives columns 0 and 9 over rows 0 to 4, and rows 0 and 4 over columns 1 to
        /// 8.
        /// </summary>
        public void DrawRectangle(Rectangle TheRectangle, Color TheColor)
        {
            DrawVerticalLine(TheRectangle.Left, TheRectangle.Top, TheRectangle.Bottom - 1, TheColor);
            DrawVerticalLine(TheRectangle.Right - 1, TheRectangle.Top, TheRectangle.Bottom - 1, TheColor);
            DrawHorizontalLine(TheRectangle.Left + 1, TheRectangle.Right - 1 - 1, TheRectangle.Top, TheColor);
            DrawHorizontalLine(TheRectangle.Left + 1, TheRectangle.Right - 1 - 1, TheRectangle.Bottom - 1, TheColor);
        }
        
        /// <summary>
        /// Only axis-aligned lines are supported. Equal end points take the vertical branch and
        /// draw a single pixel; a diagonal throws.
        /// </summary>
        public void DrawLine (Point TheStart, Point TheEnd, Color TheColor)
        {
            if (TheStart.X == TheEnd.X) DrawVerticalLine(TheStart.X, TheStart.Y, TheEnd.Y, TheColor);
            else if (TheStart.Y == TheEnd.Y) DrawHorizontalLine(TheStart.X, TheEnd.X, TheStart.Y, TheColor);
            else throw new Exception("DrawLine can only draw vertical and hozizontal lines.");
        }

        /// <summary>
        /// Copies the top-left TheSize area of the back buffer into the texture's origin. The
        /// source y is counted from the bottom, because GL framebuffer rows start at the bottom.
        /// The assert only runs in debug builds.
        /// </summary>
        public void CopyToOffscreen(Size TheSize, Texture TheTexture)
        {
            Debug.Assert(TheSize.Width <= TheTexture.MySize && TheSize.Height <= TheTexture.MySize);

            OpenGL.glBindTexture(TextureTarget.Texture2D, TheTexture.MyTextureID);
            OpenGL.glCopyTexSubImage2D (TextureTarget.Texture2D, 0, 0, 0, 0, MyWindow.MyClientSizeHeight - TheSize.Height, TheSize.Width, TheSize.Height);
            OpenGL.glCheckError();
        }

        /// <summary>
        /// Draws the lower-left TheSize region of the texture into TheDestination. Tp is set to the
        /// height fraction and Btm to 0, so the bottom-up copy made by CopyToOffscreen appears
        /// upright.
        /// </summary>
        public void CopyFromOffscreen(Size TheSize, Texture TheTexture, Rectangle TheDestination, bool TheStretchLinearly)
        {
            OpenGL.glBindTexture(TextureTarget.Texture2D, TheTexture.MyTextureID);

            double Lft = 0.0;
            double Rgt = 1.0 * TheSize.Width / TheTexture.MySize;
            double Tp = 1.0 * TheSize.Height / TheTexture.MySize;
            double Btm = 0.0;

            double Left = TheDestination.Left;
            double Right = TheDestination.Right;
            double Top = TheDestination.Top;
            double Bottom = TheDestination.Bottom;

            // A linear stretch sets linear magnification and drops the sub-pixel offset for this
            // quad. Afterwards the filter is set to nearest and the offset is put back, whatever
            // the filter was before.
            if (TheStretchLinearly)
            {
                OpenGL.glTexParameteri(TextureTarget.Texture2D, TextureParameterName.TextureMagFilter, (int)All.Linear);
                OpenGL.glMatrixMode (MatrixMode.Modelview);
                OpenGL.glLoadIdentity ();
            }
            OpenGL.glBegin(BeginMode.Quads);

            OpenGL.glColor4(Color.White);
            OpenGL.glTexCoord2d(Lft, Tp);
            OpenGL.glVertex2d(Left, Top);

            OpenGL.glTexCoord2d(Rgt, Tp);
            OpenGL.glVertex2d(Right, Top);

            OpenGL.glTexCoord2d(Rgt, Btm);
            OpenGL.glVertex2d(Right, Bottom);

            OpenGL.glTexCoord2d(Lft, Btm);
            OpenGL.glVertex2d(Left, Bottom);

            OpenGL.glEnd();
            
            if (TheStretchLinearly)
            {
                OpenGL.glTexParameteri(TextureTarget.Texture2D, TextureParameterName.TextureMagFilter, (int)All.Nearest);
                OpenGL.glMatrixMode (MatrixMode.Modelview);
                OpenGL.glLoadIdentity ();
                OpenGL.glTranslated (MyTranslateAmount, MyTranslateAmount, 0.0);
            }
        }

        #region Functions that create sprites
        /// <summary>
        /// Does the atlas we loaded include a sprite by the supplied name?
        /// </summary>
        /// <param name="TheName">Case sensitive sprite name</param>
        /// <returns>True if the sprite above is known and can be referenced.</returns>
        public bool DoesSpriteNameExist(string TheName) { return MySpriteNames.ContainsKey(TheName); }
        
        /// <summary>
        /// Fetch a sprite from the loaded sprite atlas by its string name.
        /// </summary>
        /// <param name="TheName">Sprite name that we are looking for.</param>
        /// <returns>Sprite that our atlas contained.</returns>
        public Sprite GetSpriteByName(string TheName)
        {
            // A missing name makes the dictionary indexer throw; call DoesSpriteNameExist first
            // when a name may be absent.
            return MySpriteNames[TheName];
        }

        /// <summary>
        /// Load a texture atlas into our renderer.
        /// </summary>
        /// <param name="TheBitmap">BMP of the atlas.</param>
        /// <param name="TheIndex">Atlas index from the build process.</param>
        public void UploadAtlas(Bitmap TheBitmap, BinaryReader TheIndex)
        {
            // The atlas must be square with a power-of-two side, because sprite texture
            // coordinates divide by a single texture size.
            if (TheBitmap.Width != TheBitmap.Height || !IsPowerOfTwo((ulong)TheBitmap.Width) || !IsPowerOfTwo((ulong)TheBitmap.Height)) throw new Exception("Invalid bitmap dimensions; must be square shape with size a power of 2.");

            byte[] BMPData = BitmapToByteArray(TheBitmap);
            Texture AtlasTexture = new Texture(TheBitmap.Width);
            AtlasTexture.Update(new Rectangle(0, 0, TheBitmap.Width, TheBitmap.Height), BMPData);
            
            // The index is an Int32 count followed, for each entry, by a length-prefixed string
            // from BinaryReader and four Int32 values: left, top, width, height.
            int Count = TheIndex.ReadInt32();
            for (int i = 0; i < Count; i++)
            {
                string Name = TheIndex.ReadString();
                int Left = TheIndex.ReadInt32();
                int Top = TheIndex.ReadInt32();
                int Width = TheIndex.ReadInt32();
                int Height = TheIndex.ReadInt32();
                // All sprites from one atlas share the same texture object, and only their
                // rectangles differ.
                Sprite NewSprite = new Sprite(AtlasTexture, new Rectangle(Left, Top, Width, Height));
                // Names build up across atlas uploads. Dictionary.Add throws on a duplicate name,
                // and entries added before it remain.
                MySpriteNames.Add(Name, NewSprite);
            }
            
        }
        #endregion

        #region Functions to handle updating sprites
        /// <summary>
        /// Transform a bitmap object to our native array format.
        /// </summary>
        public static byte[] BitmapToByteArray(Bitmap TheBitmap)
        {
            // Produces 4 bytes per pixel in B, G, R, A order, row by row. Example: pixel (2, 1) in
            // a bitmap 8 wide starts at byte 4 * (1 * 8 + 2) = 40.
            int Width = TheBitmap.Width, Height = TheBitmap.Height;

            byte[] Pixels = new byte[4 * Width * Height];

            FastPixelEditor Editor = new FastPixelEditor(TheBitmap);
            // When the platform loader premultiplies, the colour channels are divided back by
            // alpha so the bytes hold straight colour.
            if (MyBitmapIsPremultiplied)
            {
                for (int x = 0; x < Width; x++)
                    for (int y = 0; y < Height; y++)
                    {
                        Color PixelColor = Editor.GetPixel(x, y);
                        Pixels[4 * ((y * Width) + x) + 0] = ReversePremultipliedAlpha(PixelColor.A, PixelColor.B);
                        Pixels[4 * ((y * Width) + x) + 1] = ReversePremultipliedAlpha(PixelColor.A, PixelColor.G);
                        Pixels[4 * ((y * Width) + x) + 2] = ReversePremultipliedAlpha(PixelColor.A, PixelColor.R);
                        Pixels[4 * ((y * Width) + x) + 3] = PixelColor.A;
                    }
            }
            else
            {
                for (int x = 0; x < Width; x++)
                    for (int y = 0; y < Height; y++)
                    {
                        Color PixelColor = Editor.GetPixel(x, y);
                        Pixels[4 * ((y * Width) + x) + 0] = PixelColor.B;
                        Pixels[4 * ((y * Width) + x) + 1] = PixelColor.G;
                        Pixels[4 * ((y * Width) + x) + 2] = PixelColor.R;
                        Pixels[4 * ((y * Width) + x) + 3] = PixelColor.A;
                    }
            }

            // Releases the editor's lock on the bitmap before returning.
            Editor.Unlock();

            return Pixels;
        }

        /// <summary>
        /// Undoes premultiplication for one channel and clamps to 0..255; the cast truncates.
        /// Example: alpha 127 and colour 64 give 64 * 255 / 127 = 128.5, which becomes 128, while
        /// alpha 100 and colour 200 clamp to 255.
        /// </summary>
        static byte ReversePremultipliedAlpha(byte TheAlpha, byte TheColor)
        {
            double Alpha = TheAlpha / 255.0, Col = TheColor / 255.0;
            return (byte)Math.Min(255.0, Math.Max(0.0, Col / Alpha * 255.0));
        }

        /// <summary>
        /// The bitmap must match the destination size exactly, because its bytes are written as one
        /// block into that rectangle.
        /// </summary>
        public void Update(Sprite TheSprite, Rectangle TheDestination, Bitmap TheBitmap)
        {
            if (TheBitmap.Width != TheDestination.Width || TheBitmap.Height != TheDestination.Height) throw new Exception("Mismatched bitmap and destination sizes.");
            Update(TheSprite, TheDestination, BitmapToByteArray(TheBitmap));
        }

        public void Update(Sprite TheSprite, Rectangle TheDestination, Color[] ThePixels)
        {
            // Colour arrays are taken as straight alpha and are only reordered to BGRA, with no
            // premultiply reversal.
            Update(TheSprite, TheDestination, FormatPixelData(ThePixels));
        }

        /// <summary>
        /// TheDestination is relative to the sprite's atlas location. Example: a sprite at (64, 32,
        /// 16, 16) with destination (4, 4, 8, 8) writes the atlas area from (68, 36), 8 by 8.
        /// </summary>
        public void Update(Sprite TheSprite, Rectangle TheDestination, byte[] ThePixels)
        {
            int NormalX = TheSprite.MyLocation.Left + TheDestination.Left, NormalY = TheSprite.MyLocation.Top + TheDestination.Top;
            // Checks that the region ends within the sprite's right and bottom edges, so a write
            // cannot spill into a neighbouring atlas sprite through those edges.
            if (NormalX + TheDestination.Width > TheSprite.MyLocation.Right || NormalY + TheDestination.Height > TheSprite.MyLocation.Bottom) throw new Exception("Update out of boundary.");

            TheSprite.MyTexture.Update (new Rectangle (NormalX, NormalY, TheDestination.Width, TheDestination.Height), ThePixels);
        }

        /// <summary>
        /// Transform a color array into the appropriate format for our texture classes.
        /// </summary>
        public static byte[] FormatPixelData(Color[] TheColors)
        {
            // Uses the same 4-byte B, G, R, A order as BitmapToByteArray, in array order.
            byte[] Pixels = new byte[4 * TheColors.Length];
            for (int i = 0; i < TheColors.Length; i++)
            {
                Pixels[i * 4 + 0] = TheColors[i].B;
                Pixels[i * 4 + 1] = TheColors[i].G;
                Pixels[i * 4 + 2] = TheColors[i].R;
                Pixels[i * 4 + 3] = TheColors[i].A;
            }

            return Pixels;
        }
        #endregion
    }
}
