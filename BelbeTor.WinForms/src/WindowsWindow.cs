/*
 * Hosts the game in a Windows Forms window with a native OpenGL context and turns its input into
 * queued messages. CreateWindow builds the SoftForm, wires its key and mouse events, takes the
 * window handle and asks the native library for a context before showing the form, so Run must
 * only follow a successful CreateWindow. Run pumps Windows messages, during which the handlers
 * append PipeMessage items to the caller's queue, and calls the update and render callbacks no
 * more often than every 0.03125 seconds. Closing the form sets MyIsClosed and releases the
 * context, which ends Run's loop. Other members expose size, clipboard, screenshot, fullscreen and
 * cursor control over the same form.
 */
using BelbeTor;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace BelbeTor
{
    public class WindowsWindow : NativeWindow
    {
        /// <summary>
        /// Set only by OnClosing and read through MyStillOpen, so it is the single signal that ends
        /// Run.
        /// </summary>
        private bool MyIsClosed = false;
        private bool MyInternalShiftHeldDown = false; // SHIFT key is a MASSIVE fucking pain to deal with in C#.
        /// <summary>
        /// Set and cleared by OnKeyDown and OnKeyUp; while true, V and C key-downs become Paste and
        /// Copy messages.
        /// </summary>
        private bool MyControlHeldDown = false; // For CTRL + C, CTRL + V

        /// <summary>
        /// Looked up in the directory of the executing assembly; the form keeps its default icon
        /// when the file is absent.
        /// </summary>
        private const string MyIconFilename = "winicon.ico";

        // Variables
        private SoftForm MyForm;

        /// <summary>
        /// Both callbacks receive the elapsed time in seconds accumulated by Run since the previous
        /// tick.
        /// </summary>
        private GameTick MyUpdateFrame;
        private GameTick MyRenderFrame;

        /// <summary>
        /// Owned by the caller of CreateWindow; every input handler appends to it on the thread
        /// that runs Application.DoEvents, and this class never removes items.
        /// </summary>
        private Queue<PipeMessage> MyEvents;

        /// <summary>
        /// Floors for the reported client size, even when the form's actual client area is smaller.
        /// </summary>
        private int MyMinimumWidth;
        private int MyMinimumHeight;

        // opengl shit
        private IntPtr MyOpenGLContext;
        /// <summary>
        /// Captured after CreateControl so the handle exists when it is passed to
        /// SetupWin32Context.
        /// </summary>
        private IntPtr MyControlHandle;

        /// <summary>
        /// A form that paints nothing itself (OnPaint is empty and the style is opaque), leaving
        /// the surface to the OpenGL context, and routes keys that Windows Forms would otherwise
        /// consume.
        /// </summary>
        private class SoftForm : Form
        {
            /// <summary>
            /// Raised instead of KeyDown for F10, since ProcessCmdKey swallows that key before it
            /// reaches the normal key events.
            /// </summary>
            public EventHandler MyF10KeyPressed;

            public SoftForm()
            {
                Size = new System.Drawing.Size(500, 700);
                // UserPaint, AllPaintingInWmPaint and Opaque together stop Windows Forms from
                // erasing the background, which would otherwise flash over the rendered frame.
                this.SetStyle(ControlStyles.UserPaint, true);
                this.SetStyle(ControlStyles.AllPaintingInWmPaint, true);
                this.SetStyle(ControlStyles.Opaque, true);
                this.SetStyle(ControlStyles.ResizeRedraw, false);
                this.BackColor = System.Drawing.Color.Black;

                this.UpdateStyles();
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                // Dont do shit for now.
            }

            /// <summary>
            /// Unless minimized, a resize below MinimumSize is undone by setting Size back to
            /// MinimumSize, and base.OnResize (which raises Resize) is skipped for that attempt.
            /// </summary>
            protected override void OnResize(EventArgs e)
            {
                if (WindowState == FormWindowState.Minimized || (Width >= MinimumSize.Width && Height >= MinimumSize.Height))
                    base.OnResize(e);
                else
                    Size = MinimumSize;
            }

            protected override bool CanEnableIme
            {
                get
                {
                    return true;
                }
            }

            // Ugly hack
            protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
            {
                // This combination (the Alt key: Menu with the Alt modifier) returns true here so
                // Windows Forms handles it no further. The message then never reaches KeyDown, so
                // that event is raised here.
                if (keyData == (Keys.RButton | Keys.ShiftKey | Keys.Alt))
                {
                    // Going through OnKeyDown raises the form's KeyDown event, so
                    // WindowsWindow.OnKeyDown sees KeyCode Menu and enqueues an Alt key-down.
                    OnKeyDown(new KeyEventArgs(keyData));
                    return true;
                }
                else
                if (keyData == Keys.F10) // Stop F10 from activating the window menu
                {
                    if (MyF10KeyPressed != null)
                        MyF10KeyPressed(null, EventArgs.Empty);

                    return true;
                }
                else
                    return base.ProcessCmdKey(ref msg, keyData);
            }

            /// <summary>
            /// Without Control held, a key whose code contains the bits of an arrow key is reported
            /// as an input key, so it arrives at KeyDown instead of moving focus between controls.
            /// </summary>
            protected override bool IsInputKey(Keys TheKeyData)
            {
                if ((TheKeyData & Keys.Control) != (Keys.Control))
                {
                    if ((TheKeyData & Keys.Up) == (Keys.Up))
                        return true;

                    if ((TheKeyData & Keys.Down) == (Keys.Down))
                        return true;

                    if ((TheKeyData & Keys.Left) == (Keys.Left))
                        return true;

                    if ((TheKeyData & Keys.Right) == (Keys.Right))
                        return true;
                }

                return base.IsInputKey(TheKeyData);
            }
        }

        public WindowsWindow()
            : base()
        {

        }

        /// <summary>
        /// Returns false when the native context cannot be created; the form has then been created
        /// but not shown.
        /// </summary>
        public override bool CreateWindow(int TheMinimumWidth, int TheMinimumHeight, string TheTitle, GameTick TheUpdateFrame, GameTick TheRenderFrame, Queue<PipeMessage> TheEvents)
        {
            MyMinimumWidth = TheMinimumWidth;
            MyMinimumHeight = TheMinimumHeight;

            MyUpdateFrame = TheUpdateFrame;
            MyRenderFrame = TheRenderFrame;

            MyEvents = TheEvents;

            MyForm = new SoftForm();

            // ClientSize is set first so the following MinimumSize = Size captures the outer size
            // that yields this client area, borders and title bar included.
            MyForm.ClientSize = new System.Drawing.Size(TheMinimumWidth, TheMinimumHeight);
            MyForm.Text = TheTitle;
            // CodeBase is a URI, so it is turned into a local path before the directory is taken.
            string Path = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(new Uri(Assembly.GetExecutingAssembly().CodeBase).LocalPath), MyIconFilename);
            if (File.Exists(Path))
                MyForm.Icon = new System.Drawing.Icon(Path);
            // Together with CanEnableIme returning true, this keeps the input method editor active
            // so composed characters reach KeyPress.
            MyForm.ImeMode = ImeMode.On;
            MyForm.MyF10KeyPressed = (sender, e) =>
            {
                EnqueueSpecialKeyPress(eSpecialKey.F10);
            };

            MyForm.MinimumSize = MyForm.Size;

            // Setup form events
            MyForm.FormClosing += OnClosing;
            MyForm.KeyDown += OnKeyDown;
            MyForm.KeyUp += OnKeyUp;
            MyForm.KeyPress += OnKeyPress;
            MyForm.MouseMove += OnMouseMove;
            MyForm.MouseDown += OnMouseDown;
            MyForm.MouseUp += OnMouseUp;

            // Forces creation of the underlying Win32 window without showing it, so Handle is
            // valid for the context setup that follows.
            MyForm.CreateControl();

            MyControlHandle = MyForm.Handle;

            if (!SetupWin32()) return false;

            MyForm.Show();

            return true;
        }
        /// <summary>
        /// The eKey value is narrowed to a byte for the message; the same holds for the special-key
        /// and mouse-button helpers below.
        /// </summary>
        private void EnqueueKeyDown(eKey TheKey)
        {
            PipeMessage NewMessage = new PipeMessage();
            NewMessage.MyType = PipeMessage.PipeMessageType.KeyDown;
            NewMessage.MyKeyAction = (byte)TheKey;
            MyEvents.Enqueue(NewMessage);
        }
        private void EnqueueKeyUp(eKey TheKey)
        {
            PipeMessage NewMessage = new PipeMessage();
            NewMessage.MyType = PipeMessage.PipeMessageType.KeyUp;
            NewMessage.MyKeyAction = (byte)TheKey;
            MyEvents.Enqueue(NewMessage);
        }
        private void EnqueueSpecialKeyPress(eSpecialKey TheSpecialKey)
        {
            PipeMessage NewMessage = new PipeMessage();
            NewMessage.MyType = PipeMessage.PipeMessageType.SpecialKeyPress;
            NewMessage.MySpecialKeyPress = (byte)TheSpecialKey;
            MyEvents.Enqueue(NewMessage);
        }
        private bool SetupWin32()
        {

            // Win32.SetupWin32Context is imported with SetLastError, which lets GetLastWin32Error
            // report why it failed. Application.Exit does not stop Run, which loops until the
            // closing event sets MyIsClosed, so the failure is also handed back to CreateWindow.
            if (!Win32.SetupWin32Context(MyControlHandle, ref MyOpenGLContext))
            {
                MessageBox.Show("Error setting up OpenGL: " + new Win32Exception(Marshal.GetLastWin32Error()).Message, "Pixel Champions - Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                Application.Exit();
                return false;
            }
            return true;
        }
        /// <summary>
        /// Blocks until the form is closed; must run on the thread that created the form because it
        /// pumps that thread's messages.
        /// </summary>
        public override void Run()
        {
            Stopwatch DeltaSW = new Stopwatch();
            DeltaSW.Start();

            double DeltaTime = 0.0d;
            while (MyStillOpen)
            {
                // Input handlers and OnClosing run inside this call, so events are queued and
                // MyIsClosed may change before the timing check below.
                Application.DoEvents();

                // Elapsed time is added to DeltaTime rather than replacing it, so short iterations
                // that only sleep still count toward the next tick.
                DeltaTime += (double)DeltaSW.ElapsedTicks / Stopwatch.Frequency;
                DeltaSW.Reset();
                DeltaSW.Start();

                // Example: with 0.010 s accumulated, the else branch sleeps (int)(1000 * 0.02125)
                // = 21 ms; once the total passes 0.03125 s, update and possibly render get the
                // whole accumulated time and the total restarts at zero.
                if (DeltaTime > 0.03125)
                {
                    MyUpdateFrame(DeltaTime);

                    // While minimized, updates continue but rendering is skipped.
                    if (MyCanRender)
                        MyRenderFrame(DeltaTime);

                    DeltaTime = 0.0;
                }
                else
                {
                    System.Threading.Thread.Sleep((int)(1000.0d * (0.03125 - DeltaTime)));
                }
            }
        }
        /// <summary>
        /// The event is never cancelled, so every close ends Run's loop; the context is released
        /// here, before the loop next checks MyStillOpen.
        /// </summary>
        private void OnClosing(object sender, FormClosingEventArgs e)
        {
            MyIsClosed = true;

            Win32.DestroyWin32Context(MyOpenGLContext);
        }
        private void OnKeyPress(object sender, KeyPressEventArgs e)
        {
            // Keys.Back, Tab, Escape and Enter have the same numeric values as the characters 8,
            // 9, 27 and 13, so these comparisons pick out those control characters.
            if (e.KeyChar == (char)System.Windows.Forms.Keys.Back)
                EnqueueSpecialKeyPress(eSpecialKey.Backspace);
            else if (e.KeyChar == (char)System.Windows.Forms.Keys.Tab)
                EnqueueSpecialKeyPress(eSpecialKey.Tab);
            else if (e.KeyChar == (char)System.Windows.Forms.Keys.Escape)
                EnqueueSpecialKeyPress(eSpecialKey.Escape);
            else if (e.KeyChar == (char)System.Windows.Forms.Keys.Enter)
                EnqueueSpecialKeyPress(eSpecialKey.Enter);
            else
            {
                // Other control characters are dropped; for example Ctrl+C arrives here as
                // character 3 and is ignored, while its Copy message comes from OnKeyDown.
                if (e.KeyChar >= ' ')
                {
                    PipeMessage NewMessage = new PipeMessage();
                    NewMessage.MyType = PipeMessage.PipeMessageType.KeyPress;
                    NewMessage.MyKeyPress = e.KeyChar;
                    MyEvents.Enqueue(NewMessage);
                }
            }

            // Marks every character handled, including dropped ones.
            e.Handled = true;
        }
        /// <summary>
        /// Only modifier and arrow keys produce KeyUp messages; releases of all other keys are not
        /// reported.
        /// </summary>
        private void OnKeyUp(object sender, KeyEventArgs e)
        {
            // Set shit
            if (e.KeyCode == System.Windows.Forms.Keys.ShiftKey)
                MyInternalShiftHeldDown = false;
            else
                if (e.KeyCode == System.Windows.Forms.Keys.ControlKey)
                    MyControlHeldDown = false;

            // Send all shift / control capital forms
            if (e.KeyCode == System.Windows.Forms.Keys.ControlKey)
                EnqueueKeyUp(eKey.Control);
            else
                if (e.KeyCode == System.Windows.Forms.Keys.ShiftKey)
                    EnqueueKeyUp(eKey.Shift);
                else
                    if (e.KeyCode == System.Windows.Forms.Keys.Menu)
                        EnqueueKeyUp(eKey.Alt);
                    else
                        if (e.KeyCode == System.Windows.Forms.Keys.Left)
                            EnqueueKeyUp(eKey.Left);
                        else
                            if (e.KeyCode == System.Windows.Forms.Keys.Right)
                                EnqueueKeyUp(eKey.Right);
                            else
                                if (e.KeyCode == System.Windows.Forms.Keys.Up)
                                    EnqueueKeyUp(eKey.Up);
                                else
                                    if (e.KeyCode == System.Windows.Forms.Keys.Down)
                                        EnqueueKeyUp(eKey.Down);
        }
        /// <summary>
        /// The held flags are updated first, so the Ctrl+V and Ctrl+C checks below already see a
        /// Control key pressed in an earlier event.
        /// </summary>
        private void OnKeyDown(object sender, KeyEventArgs e)
        {
            // Set internal Key Events.
            if (e.KeyCode == System.Windows.Forms.Keys.ShiftKey)
                MyInternalShiftHeldDown = true;
            else
                if (e.KeyCode == System.Windows.Forms.Keys.ControlKey)
                    MyControlHeldDown = true;

            // 86 - ASCII - V
            if (e.KeyCode == System.Windows.Forms.Keys.V && MyControlHeldDown)
                EnqueueSpecialKeyPress(eSpecialKey.Paste);

            // 67 - ASCII - C
            if (e.KeyCode == System.Windows.Forms.Keys.C && MyControlHeldDown)
                EnqueueSpecialKeyPress(eSpecialKey.Copy);

            // Check control scancode events.
            if (e.KeyCode == System.Windows.Forms.Keys.ControlKey)
                EnqueueKeyDown(eKey.Control);
            else
                if (e.KeyCode == System.Windows.Forms.Keys.ShiftKey)
                    EnqueueKeyDown(eKey.Shift);
                else
                    if (e.KeyCode == System.Windows.Forms.Keys.Menu)
                        EnqueueKeyDown(eKey.Alt);
                    else
                        if (e.KeyCode == System.Windows.Forms.Keys.Left)
                            EnqueueKeyDown(eKey.Left);
                        else
                            if (e.KeyCode == System.Windows.Forms.Keys.Right)
                                EnqueueKeyDown(eKey.Right);
                            else
                                if (e.KeyCode == System.Windows.Forms.Keys.Up)
                                    EnqueueKeyDown(eKey.Up);
                                else
                                    if (e.KeyCode == System.Windows.Forms.Keys.Down)
                                        EnqueueKeyDown(eKey.Down);
                                    else
                                        if (e.KeyCode == System.Windows.Forms.Keys.F1)
                                            EnqueueSpecialKeyPress(eSpecialKey.F1);
                                        else
                                            if (e.KeyCode == System.Windows.Forms.Keys.F2)
                                                EnqueueSpecialKeyPress(eSpecialKey.F2);
                                            else
                                                if (e.KeyCode == System.Windows.Forms.Keys.F3)
                                                    EnqueueSpecialKeyPress(eSpecialKey.F3);
                                                else
                                                    if (e.KeyCode == System.Windows.Forms.Keys.F4)
                                                        EnqueueSpecialKeyPress(eSpecialKey.F4);
                                                    else
                                                        if (e.KeyCode == System.Windows.Forms.Keys.F5)
                                                            EnqueueSpecialKeyPress(eSpecialKey.F5);
                                                        else
                                                            if (e.KeyCode == System.Windows.Forms.Keys.F6)
                                                                EnqueueSpecialKeyPress(eSpecialKey.F6);
                                                            else
                                                                if (e.KeyCode == System.Windows.Forms.Keys.F7)
                                                                    EnqueueSpecialKeyPress(eSpecialKey.F7);
                                                                else
                                                                    if (e.KeyCode == System.Windows.Forms.Keys.F8)
                                                                        EnqueueSpecialKeyPress(eSpecialKey.F8);
                                                                    else
                                                                        if (e.KeyCode == System.Windows.Forms.Keys.F9)
                                                                            EnqueueSpecialKeyPress(eSpecialKey.F9);
                                                                        else
                                                                            if (e.KeyCode == System.Windows.Forms.Keys.F10)
                                                                                EnqueueSpecialKeyPress(eSpecialKey.F10);
                                                                            else
                                                                                if (e.KeyCode == System.Windows.Forms.Keys.F11)
                                                                                    EnqueueSpecialKeyPress(eSpecialKey.F11);
                                                                                else
                                                                                    if (e.KeyCode == System.Windows.Forms.Keys.F12)
                                                                                        EnqueueSpecialKeyPress(eSpecialKey.F12);
                                                                                    else
                                                                                        if (e.KeyCode == System.Windows.Forms.Keys.PageDown)
                                                                                            EnqueueSpecialKeyPress(eSpecialKey.PageDown);
                                                                                        else
                                                                                            if (e.KeyCode == System.Windows.Forms.Keys.PageUp)
                                                                                                EnqueueSpecialKeyPress(eSpecialKey.PageUp);
        }
        /// <summary>
        /// Coordinates are client pixels divided by Window.MyScale, the same conversion used for
        /// MouseDown and MouseMove.
        /// </summary>
        private void OnMouseUp(object sender, MouseEventArgs e)
        {
            PipeMessage NewMessage = new PipeMessage();
            NewMessage.MyType = PipeMessage.PipeMessageType.MouseUp;
            NewMessage.MyPointX = e.X / Window.MyScale;
            NewMessage.MyPointY = e.Y / Window.MyScale;
            NewMessage.MyMouseButton = (byte)ConvertMouseButton(e.Button);
            MyEvents.Enqueue(NewMessage);
        }
        private void OnMouseDown(object sender, MouseEventArgs e)
        {
            PipeMessage NewMessage = new PipeMessage();
            NewMessage.MyType = PipeMessage.PipeMessageType.MouseDown;
            NewMessage.MyPointX = e.X / Window.MyScale;
            NewMessage.MyPointY = e.Y / Window.MyScale;
            NewMessage.MyMouseButton = (byte)ConvertMouseButton(e.Button);
            MyEvents.Enqueue(NewMessage);
        }
        /// <summary>
        /// Carries no button, unlike MouseUp and MouseDown.
        /// </summary>
        private void OnMouseMove(object sender, MouseEventArgs e)
        {
            PipeMessage NewMessage = new PipeMessage();
            NewMessage.MyType = PipeMessage.PipeMessageType.MouseMove;
            NewMessage.MyPointX = e.X / Window.MyScale;
            NewMessage.MyPointY = e.Y / Window.MyScale;
            MyEvents.Enqueue(NewMessage);
        }
        /// <summary>
        /// Closing raises FormClosing, so OnClosing sets MyIsClosed and Run returns on its next
        /// check.
        /// </summary>
        public override void Close()
        {
            MyForm.Close();
        }

        // Read only
        public bool MyStillOpen
        {
            get
            {
                return !MyIsClosed;
            }
        }
        private bool MyCanRender
        {
            get
            {
                return MyStillOpen && MyForm.WindowState != FormWindowState.Minimized;
            }
        }
        /// <summary>
        /// Example: while minimized the client width can be 0, and this reports MyMinimumWidth
        /// instead; the height below behaves the same way.
        /// </summary>
        public override int MyClientSizeWidth
        {
            get
            {
                return Math.Max(MyForm.ClientSize.Width, MyMinimumWidth);
            }
        }
        public override int MyClientSizeHeight
        {
            get
            {
                return Math.Max(MyForm.ClientSize.Height, MyMinimumHeight);
            }
        }

        public void SetTitle(string TheTitle)
        {
            MyForm.Text = TheTitle;
        }
        public void SetIcon(System.Drawing.Icon TheIcon)
        {
            MyForm.Icon = TheIcon;
        }
        /// <summary>
        /// The boolean result of the native swap is ignored.
        /// </summary>
        public override void SwapBuffers()
        {
            Win32.Win32SwapBuffers();
        }
        public System.Drawing.Rectangle GetBounds()
        {
            return MyForm.DesktopBounds;
        }
        public override bool MyShiftHeldDown
        {
            get
            {
                return MyInternalShiftHeldDown;
            }
        }
        /// <summary>
        /// Matches single buttons exactly; any other value, such as XButton1 or a combination,
        /// becomes None.
        /// </summary>
        private MouseButton ConvertMouseButton(MouseButtons TheButton)
        {
            if (TheButton == MouseButtons.Left)
                return BelbeTor.MouseButton.Left;
            else
                if (TheButton == MouseButtons.Right)
                    return BelbeTor.MouseButton.Right;
                else
                    if (TheButton == MouseButtons.Middle)
                        return BelbeTor.MouseButton.Middle;

            return MouseButton.None;
        }

        /// <summary>
        /// Any clipboard failure is swallowed, so a failed copy leaves the clipboard unchanged
        /// without notice.
        /// </summary>
        public override void SetClipboard(string TheText)
        {
            try
            {
                System.Windows.Forms.Clipboard.SetText(TheText);
            }
            catch { } // Do nothing
        }

        /// <summary>
        /// Returns null only when the clipboard call throws; Clipboard.GetText returns an empty
        /// string when there is no text.
        /// </summary>
        public override string GetClipboard()
        {
            try
            {
                return System.Windows.Forms.Clipboard.GetText();
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Copies whatever is on screen inside the form's outer bounds (borders included, and any
        /// window overlapping it) and writes it as PNG; any exception, including from the save,
        /// yields false.
        /// </summary>
        public override bool Screenshot(string TheSaveLocation)
        {
            try
            {
                var bounds = MyForm.Bounds;
                using (var bitmap = new System.Drawing.Bitmap(bounds.Width, bounds.Height))
                {
                    using (var graphics = System.Drawing.Graphics.FromImage(bitmap))
                    {
                        graphics.CopyFromScreen(new System.Drawing.Point(bounds.Left, bounds.Top), System.Drawing.Point.Empty, bounds.Size);
                    }

                    bitmap.Save(TheSaveLocation, System.Drawing.Imaging.ImageFormat.Png);
                }

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// A borderless form is taken to mean fullscreen, so a form whose border is removed
        /// elsewhere also reads as fullscreen.
        /// </summary>
        public override bool MyIsFullScreen
        {
            get
            {
                return MyForm.FormBorderStyle == FormBorderStyle.None;
            }
        }

        public override void ToggleFullscreen()
        {
            if (MyIsFullScreen)
            {
                MyForm.FormBorderStyle = FormBorderStyle.Sizable;
                MyForm.WindowState = System.Windows.Forms.FormWindowState.Normal;
            }
            else
            {
                // Resetting to Normal before removing the border makes the following Maximized a
                // real state change, so the window is resized again as a borderless window.
                MyForm.WindowState = FormWindowState.Normal;
                MyForm.FormBorderStyle = FormBorderStyle.None;
                MyForm.WindowState = FormWindowState.Maximized;
            }
        }

        /// <summary>
        /// Sets Cursor.Current, the cursor of the calling thread; any enum value not listed here
        /// throws.
        /// </summary>
        public override void SetCursor(Cursors TheCursor)
        {
            System.Windows.Forms.Cursor NewCursor;
            switch (TheCursor)
            {
                case Cursors.Normal:
                    NewCursor = System.Windows.Forms.Cursors.Default;
                    break;

                case Cursors.TextSelection:
                    NewCursor = System.Windows.Forms.Cursors.IBeam;
                    break;

                case Cursors.HSplit:
                    NewCursor = System.Windows.Forms.Cursors.HSplit;
                    break;

                default:
                    throw new Exception("Unknown cursor.");
            }

            System.Windows.Forms.Cursor.Current = NewCursor;
        }
    }
}
