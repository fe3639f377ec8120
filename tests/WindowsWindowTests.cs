/*
 * Two tests drive a WindowsWindow form through RunForm. RunForm opens a 128x96 window whose draw
 * callback clears to red and swaps buffers, and whose update callback passes the form and a
 * running update count to the test's lambda. After Run returns, RunForm hands back the PipeMessage
 * queue it gave the form. Each lambda ends the run by calling Close. The first test checks the
 * clipboard, screenshot, fullscreen and cursor calls; the second sends real input with xdotool and
 * checks the messages that arrive.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;

using BelbeTor;
using FrostInvokes;
using Xunit;

namespace BelbeTor.Tests
{
    /// <summary>
    /// The Windows Forms back end, made and called directly as the core does on Windows; here its
    /// form runs under Mono on X11, with OpenGL from the WGL stand-in.
    /// </summary>
    public class WindowsWindowTests
    {
        /// <summary>
        /// Runs a 128x96 form that clears to red each frame; TheUpdate gets the form and the
        /// update's number, and closes it when done.
        /// </summary>
        static Queue<PipeMessage> RunForm(Action<WindowsWindow, int> TheUpdate)
        {
            WindowsWindow TheForm = new WindowsWindow();
            Queue<PipeMessage> Events = new Queue<PipeMessage>();
            int Updates = 0;
            // The pre-increment means the first update sees 1. Updates lives in the closure, so
            // the count carries across calls. The title here is what the xdotool search looks for.
            Assert.True(TheForm.CreateWindow(128, 96, "BelbeTor forms", TheSeconds => TheUpdate(TheForm, ++Updates), TheSeconds =>
            {
                OpenGL.glClearColor(Color.Red);
                OpenGL.glClear(OpenGL.ClearBufferMask.ColorBufferBit);
                TheForm.SwapBuffers();
            }, Events));
            TheForm.Run();

            return Events;
        }

        [Fact]
        public void FormRunsDrawsAndServesClipboardScreenshotFullscreenAndCursor()
        {
            string ShotPath = Path.Combine(Path.GetTempPath(), "belbetor-forms.png");
            bool WasFullScreen = true, IsFullScreen = true;
            string Text = null;
            RunForm((TheForm, TheUpdate) =>
            {
                Assert.Equal(new Size(128, 96), new Size(TheForm.MyClientSizeWidth, TheForm.MyClientSizeHeight));
                // Updates 1 to 4 only check the client size; the form's features are exercised
                // once, on update 5.
                if (TheUpdate < 5) return;

                TheForm.SetClipboard("Grüße from the form");
                Text = TheForm.GetClipboard();
                Assert.True(TheForm.Screenshot(ShotPath));

                WasFullScreen = TheForm.MyIsFullScreen;
                TheForm.ToggleFullscreen();
                IsFullScreen = TheForm.MyIsFullScreen;
                // Toggling twice leaves the form windowed again, which the next line asserts.
                TheForm.ToggleFullscreen();
                Assert.False(TheForm.MyIsFullScreen);

                foreach (Cursors TheCursor in new[] { Cursors.Normal, Cursors.TextSelection, Cursors.HSplit }) TheForm.SetCursor(TheCursor);
                // SetCursor must throw when given this integer cast to Cursors.
                Assert.ThrowsAny<Exception>(() => TheForm.SetCursor((Cursors)7));
                TheForm.Close();
            });

            Assert.Equal("Grüße from the form", Text);
            Assert.False(WasFullScreen);
            Assert.True(IsFullScreen);
            Bitmap Shot = new Bitmap(ShotPath);
            // Pixel (64, 48) is the centre of the 128x96 client area, which every frame clears to
            // red.
            Assert.Equal(Color.Red.ToArgb(), Shot.GetPixel(64, 48).ToArgb());
        }

        [Fact]
        public void FormInputArrivesAsPipeMessages()
        {
            Process Robot = null;
            bool SawShift = false, ShiftAtEnd = true;
            int Quiet = 0;
            List<PipeMessage> Messages = RunForm((TheForm, TheUpdate) =>
            {
                // The OR keeps SawShift true once shift has been seen on any update.
                SawShift |= TheForm.MyShiftHeldDown;
                // The robot starts on the first update only. Its search waits until a window with
                // the form's title exists, and the press-and-hold of shift happens last.
                if (Robot == null) Robot = X11.Start("xdotool search --sync --name \"BelbeTor forms\" windowfocus --sync mousemove --window %1 40 20 click 1 click 2 click 3 " +
                                                     "key a alt Up Down Return BackSpace F1 F12 Prior Next ctrl+c ctrl+v keydown shift sleep 0.3 keyup shift");
                else if (Robot.HasExited && ++Quiet == 5)
                {
                    // After xdotool exits, five more updates let queued input reach the form
                    // before the shift state is read and the form closed.
                    ShiftAtEnd = TheForm.MyShiftHeldDown;
                    TheForm.Close();
                }
            }).ToList();
            // A zero exit code shows that xdotool found the window and ran every command.
            Assert.Equal(0, Robot.ExitCode);
            Assert.True(SawShift);
            Assert.False(ShiftAtEnd);

            Assert.Contains(Messages, M => M.MyType == PipeMessage.PipeMessageType.MouseMove && M.MyPointX == 20 && M.MyPointY == 10);
            foreach (MouseButton Button in new[] { MouseButton.Left, MouseButton.Middle, MouseButton.Right })
            {
                Assert.Contains(Messages, M => M.MyType == PipeMessage.PipeMessageType.MouseDown && M.MyPointX == 20 && M.MyPointY == 10 && M.MyMouseButton == (byte)Button);
                Assert.Contains(Messages, M => M.MyType == PipeMessage.PipeMessageType.MouseUp && M.MyMouseButton == (byte)Button);
            }

            List<string> Keys = X11.DescribeKeys(Messages);
            // Each ctrl combination arrives as KeyDown Control, then the Special message, then
            // KeyUp Control.
            Assert.Equal(new[] { "KeyPress a", "KeyDown Alt", "KeyUp Alt", "KeyDown Up", "KeyUp Up", "KeyDown Down", "KeyUp Down", "Special Enter", "Special Backspace",
                                 "Special F1", "Special F12", "Special PageUp", "Special PageDown", "KeyDown Control", "Special Copy", "KeyUp Control",
                                 "KeyDown Control", "Special Paste", "KeyUp Control", "KeyDown Shift", "KeyUp Shift" }, Keys);
        }
    }
}
