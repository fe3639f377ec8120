using System.Collections.Generic;

namespace BelbeTor
{
    /// <summary>
    /// The platform specific window that Window proxies to; each back end supplies the window, its
    /// OpenGL context, its game loop and its events.
    /// </summary>
    public abstract class NativeWindow
    {
        /// <summary>
        /// Sizes are client pixels, already scaled. Events are queued into TheEvents as they arrive.
        /// </summary>
        public abstract bool CreateWindow(int TheMinimumWidth, int TheMinimumHeight, string TheTitle, GameTick TheUpdateFrame, GameTick TheRenderFrame, Queue<PipeMessage> TheEvents);

        /// <summary>
        /// Returns once the window has been closed.
        /// </summary>
        public abstract void Run();
        public abstract void Close();
        public abstract void SwapBuffers();

        public abstract void SetClipboard(string TheText);
        public abstract string GetClipboard();
        public abstract bool Screenshot(string TheSaveLocation);

        public abstract bool MyIsFullScreen { get; }
        public abstract void ToggleFullscreen();
        public abstract void SetCursor(Cursors TheCursor);

        public abstract int MyClientSizeWidth { get; }
        public abstract int MyClientSizeHeight { get; }
        public abstract bool MyShiftHeldDown { get; }
    }
}
