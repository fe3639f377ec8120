/*
 * Implements the PipedWindow operations for X11 by forwarding each override to the same-named
 * function exported from libBelbeTor.X11.so, with the same signatures and forwarding as
 * CocoaWindow. Because no handle is passed, the native library holds the window and its input
 * state, and each call reads or changes that state.
 */
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

namespace BelbeTor
{
    public class XlibWindow : PipedWindow
    {
        private const string MyDllImportName = "libBelbeTor.X11.so";

        /// <summary>
        /// CreateWindow passes the title first here, although its own parameters put it last. The
        /// two int arguments keep their order.
        /// </summary>
        [DllImport(MyDllImportName, EntryPoint = "createWindow")]
        public static extern void createWindow(string title, int minWidth, int minHeight);

        [DllImport(MyDllImportName, EntryPoint = "doEvents")]
        public static extern void doEvents();

        [DllImport(MyDllImportName, EntryPoint = "getMessage")]
        public static extern int getMessage(out PipeMessage TheEvent);

        [DllImport(MyDllImportName, EntryPoint = "clientSizeWidth")]
        public static extern int clientSizeWidth();

        [DllImport(MyDllImportName, EntryPoint = "clientSizeHeight")]
        public static extern int clientSizeHeight();

        [DllImport(MyDllImportName, EntryPoint = "swapBuffer")]
        public static extern int swapBuffer();

        /// <summary>
        /// Without a MarshalAs attribute, these bool results are marshalled from a 4-byte integer,
        /// where any non-zero value reads as true.
        /// </summary>
        [DllImport(MyDllImportName, EntryPoint = "isVisible")]
        public static extern bool isVisible();

        [DllImport(MyDllImportName, EntryPoint = "isClosed")]
        public static extern bool isClosed();

        [DllImport(MyDllImportName, EntryPoint = "closeWindow")]
        public static extern void closeWindow();


        [DllImport(MyDllImportName, EntryPoint = "readFromClipboard")]
        public static extern bool readFromClipboard(byte[] buffer, int bufferSize);

        [DllImport(MyDllImportName, EntryPoint = "copyToClipboard")]
        public static extern bool copyToClipboard(byte[] cString);

        public override void CreateWindow(int TheMinimumWidth, int TheMinimumHeight, string TheTitle)
        {
            createWindow(TheTitle, TheMinimumWidth, TheMinimumHeight);
        }

        public override void DoEvents()
        {
            doEvents();
        }

        /// <summary>
        /// Returns the native result unchanged; the PipeMessage is written into the caller's
        /// variable.
        /// </summary>
        public override int GetMessage(out PipeMessage TheEvent)
        {
            return getMessage(out TheEvent);
        }

        public override int ClientSizeWidth()
        {
            return clientSizeWidth();
        }

        public override int ClientSizeHeight()
        {
            return clientSizeHeight();
        }

        public override int SwapBuffer()
        {
            return swapBuffer();
        }

        public override bool IsVisible()
        {
            return isVisible();
        }

        public override bool IsClosed()
        {
            return isClosed();
        }

        public override void CloseWindow()
        {
            closeWindow();
        }
        
        public override bool ReadFromClipboard(byte[] TheBuffer, int TheBufferSize)
        {
            return readFromClipboard(TheBuffer, TheBufferSize);
        }
        
        public override bool CopyToClipboard(byte[] TheData)
        {
            return copyToClipboard(TheData);
        }

        public override void SetCursor(Cursors TheCursor)
        {
        }

    }
}
