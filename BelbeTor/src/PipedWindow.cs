using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

using FrostInvokes;

namespace BelbeTor
{
    /// <summary>
    /// A window run by a native library that pipes its events to us as PipeMessages. The subclasses
    /// only forward these calls to their library; the game loop, clipboard text and screenshots
    /// live here.
    /// </summary>
    public abstract class PipedWindow : NativeWindow
    {
        /// <summary>
        /// Clipboard text longer than this is cut short when read.
        /// </summary>
        const int MyClipboardBufferSize = 65536;

        GameTick MyUpdateFrame;
        GameTick MyRenderFrame;
        Queue<PipeMessage> MyEvents;
        bool MyInternalShiftHeldDown = false;

        /// <summary>
        /// The last frame shown: B,G,R,A rows from the bottom up, as OpenGL reads them.
        /// </summary>
        byte[] MyLastFrame;
        int MyLastFrameWidth, MyLastFrameHeight;

        public abstract void CreateWindow(int TheMinimumWidth, int TheMinimumHeight, string TheTitle);
        public abstract void DoEvents();
        /// <summary>
        /// Non-zero when a message was written to TheEvent, zero when none is left.
        /// </summary>
        public abstract int GetMessage(out PipeMessage TheEvent);
        public abstract int ClientSizeWidth();
        public abstract int ClientSizeHeight();
        public abstract int SwapBuffer();
        public abstract bool IsVisible();
        public abstract bool IsClosed();
        public abstract void CloseWindow();
        public abstract bool ReadFromClipboard(byte[] TheBuffer, int TheBufferSize);
        public abstract bool CopyToClipboard(byte[] TheData);

        public override bool CreateWindow(int TheMinimumWidth, int TheMinimumHeight, string TheTitle, GameTick TheUpdateFrame, GameTick TheRenderFrame, Queue<PipeMessage> TheEvents)
        {
            MyUpdateFrame = TheUpdateFrame;
            MyRenderFrame = TheRenderFrame;
            MyEvents = TheEvents;

            CreateWindow(TheMinimumWidth, TheMinimumHeight, TheTitle);

            return true;
        }

        public override void Run()
        {
            Stopwatch DeltaSW = Stopwatch.StartNew();
            // With MyFPS at 0 the slot is empty, so every pass updates and draws.
            double Slot = Window.MyFPS > 0 ? 1.0 / Window.MyFPS : 0.0;

            double DeltaTime = 0.0;
            while (!IsClosed())
            {
                DoEvents();

                PipeMessage Message;
                while (GetMessage(out Message) != 0)
                {
                    if (Message.MyKeyAction == (byte)eKey.Shift && Message.MyType == PipeMessage.PipeMessageType.KeyDown) MyInternalShiftHeldDown = true;
                    if (Message.MyKeyAction == (byte)eKey.Shift && Message.MyType == PipeMessage.PipeMessageType.KeyUp) MyInternalShiftHeldDown = false;

                    MyEvents.Enqueue(Message);
                }

                // As in WindowsWindow.Run, elapsed time accumulates until a slot has passed, and
                // update and render get the same delta.
                DeltaTime += DeltaSW.Elapsed.TotalSeconds;
                DeltaSW.Restart();

                if (DeltaTime >= Slot)
                {
                    MyUpdateFrame(DeltaTime);

                    // An update that closed the window leaves it invisible, so nothing is drawn
                    // without a context.
                    if (IsVisible()) MyRenderFrame(DeltaTime);

                    DeltaTime = 0.0;
                }
                else Thread.Sleep((int)(1000.0 * (Slot - DeltaTime)));
            }
        }

        public override void Close() { CloseWindow(); }

        /// <summary>
        /// The back buffer holds the whole frame only now, as Window clears it after the swap, so
        /// it is read back here for Screenshot. The front buffer can't serve: software OpenGL
        /// never fills it.
        /// </summary>
        public override void SwapBuffers()
        {
            MyLastFrameWidth = ClientSizeWidth();
            MyLastFrameHeight = ClientSizeHeight();
            if (MyLastFrame == null || MyLastFrame.Length != 4 * MyLastFrameWidth * MyLastFrameHeight) MyLastFrame = new byte[4 * MyLastFrameWidth * MyLastFrameHeight];
            OpenGL.glReadPixels(0, 0, MyLastFrameWidth, MyLastFrameHeight, OpenGL.PixelFormat.Bgra, OpenGL.PixelType.UnsignedByte, MyLastFrame);

            SwapBuffer();
        }

        public override int MyClientSizeWidth { get { return ClientSizeWidth(); } }

        public override int MyClientSizeHeight { get { return ClientSizeHeight(); } }

        public override bool MyShiftHeldDown { get { return MyInternalShiftHeldDown; } }

        /// <summary>
        /// The piped native interface has no call for full screen, so the window stays as it is.
        /// </summary>
        public override bool MyIsFullScreen { get { return false; } }

        public override void ToggleFullscreen()
        {
        }

        public override void SetClipboard(string TheText)
        {
            // The native side takes a C string, so the bytes end with a zero.
            CopyToClipboard(Encoding.UTF8.GetBytes(TheText + "\0"));
        }

        /// <summary>
        /// Null, as in WindowsWindow, means the clipboard could not be read.
        /// </summary>
        public override string GetClipboard()
        {
            byte[] Buffer = new byte[MyClipboardBufferSize];
            if (!ReadFromClipboard(Buffer, Buffer.Length)) return null;

            int Length = Array.IndexOf(Buffer, (byte)0);
            return Encoding.UTF8.GetString(Buffer, 0, Length < 0 ? Buffer.Length : Length);
        }

        /// <summary>
        /// Saves the frame the window shows, as read back at its swap, with opaque pixels.
        /// </summary>
        public override bool Screenshot(string TheSaveLocation)
        {
            try
            {
                int Width = MyLastFrameWidth, Height = MyLastFrameHeight;
                for (int i = 3; i < MyLastFrame.Length; i += 4) MyLastFrame[i] = 255;

                using (Bitmap Shot = new Bitmap(Width, Height, PixelFormat.Format32bppArgb))
                {
                    BitmapData Data = Shot.LockBits(new Rectangle(0, 0, Width, Height), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
                    // OpenGL's rows start at the bottom, the bitmap's at the top.
                    for (int y = 0; y < Height; y++) Marshal.Copy(MyLastFrame, 4 * Width * (Height - 1 - y), Data.Scan0 + y * Data.Stride, 4 * Width);
                    Shot.UnlockBits(Data);

                    Shot.Save(TheSaveLocation, ImageFormat.Png);
                }

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
