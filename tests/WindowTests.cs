/*
 * Exercises real windows end to end: each test builds a Window, sets its OnRender and OnUpdate
 * callbacks, lets Run loop until an update closes the window, then checks the PNG screenshot or
 * the PipeMessages left in MyEvents. Shoot wraps this cycle for the drawing tests and can run a
 * setup step, such as uploading the test atlas, before Run starts. The input, close and clipboard
 * tests drive the X display from outside through the X11 helpers, which start xdotool and xclip or
 * send an X event directly. Shots are twice the logical size, and At maps a logical pixel onto its
 * doubled spot.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

using BelbeTor;
using Xunit;

namespace BelbeTor.Tests
{
    /// <summary>
    /// Each test opens a real Window (XlibWindow over libBelbeTor.X11.so here) and reads what it
    /// shows back through Window.Screenshot. Logical pixel (x, y) lands on (2x, 2y) of the shot.
    /// </summary>
    public class WindowTests
    {
        /// <summary>
        /// Colours are built with FromArgb and not taken from named colours such as Color.Red,
        /// because Color equality also compares whether a colour is named; At and Pixel rebuild
        /// shot pixels the same way, so Assert.Equal compares only ARGB values.
        /// </summary>
        static readonly Color Red = Color.FromArgb(255, 0, 0), Green = Color.FromArgb(0, 255, 0), Blue = Color.FromArgb(0, 0, 255), White = Color.FromArgb(255, 255, 255), Black = Color.FromArgb(0, 0, 0);

        /// <summary>
        /// Runs a 64x48 window that draws TheDraw in the PixelDoubling stage and closes after a few
        /// updates; gives back the screenshot taken then.
        /// </summary>
        static Bitmap Shoot(Action<Window> TheDraw, Action<Window> TheSetup = null)
        {
            Window TheWindow = new Window(new Size(64, 48), "BelbeTor test", null);
            if (TheSetup != null) TheSetup(TheWindow);

            // Every Shoot call writes the same temp file, each overwriting the last one.
            string ShotPath = Path.Combine(Path.GetTempPath(), "belbetor-test.png");
            int Updates = 0;
            TheWindow.OnRender = (TheSeconds, TheStage) =>
            {
                if (TheStage != RenderStage.PixelDoubling) return false;
                TheDraw(TheWindow);
                return true;
            };
            TheWindow.OnUpdate = TheSeconds =>
            {
                // The first three updates only let frames render, since each update in the loop is
                // followed by a render; the fourth saves the shot and closes the window.
                if (++Updates < 4) return;
                Assert.True(TheWindow.Screenshot(ShotPath));
                TheWindow.Close();
            };
            TheWindow.Run();

            // Reading the bytes first keeps the Bitmap from holding the file open while a later
            // Shoot overwrites the same path.
            return new Bitmap(new MemoryStream(File.ReadAllBytes(ShotPath)));
        }

        static Color At(Bitmap TheShot, int TheX, int TheY)
        {
            // For example, logical (3, 2) reads shot pixel (6, 4).
            return Color.FromArgb(TheShot.GetPixel(2 * TheX, 2 * TheY).ToArgb());
        }

        /// <summary>
        /// An 8x8 atlas: "quad" is 2x2 at (0,0), red and green over blue and white; "dot" is the
        /// white pixel alone; "half" is a half-transparent white pixel at (2,0).
        /// </summary>
        static void UploadTestAtlas(Window TheWindow, int TheSize = 8, params string[] TheNames)
        {
            // Any TheSize other than 8 gives a bitmap that is not square, which BadAtlasesThrow
            // expects UploadAtlas to reject.
            Bitmap Atlas = new Bitmap(TheSize, 8);
            Atlas.SetPixel(0, 0, Red);
            Atlas.SetPixel(1, 0, Green);
            Atlas.SetPixel(0, 1, Blue);
            Atlas.SetPixel(1, 1, White);
            Atlas.SetPixel(2, 0, Color.FromArgb(128, White));

            // With no names passed, params gives an empty array and the three standard sprites are
            // used.
            if (TheNames.Length == 0) TheNames = new[] { "quad", "dot", "half" };
            MemoryStream Index = new MemoryStream();
            BinaryWriter Writer = new BinaryWriter(Index);
            Writer.Write(TheNames.Length);
            foreach (string Name in TheNames)
            {
                Writer.Write(Name);
                // Each name is followed by Left, Top, Width and Height; any name other than quad
                // or half, "dot" included, gets the white pixel at (1,1).
                foreach (int Value in Name == "quad" ? new[] { 0, 0, 2, 2 } : Name == "half" ? new[] { 2, 0, 1, 1 } : new[] { 1, 1, 1, 1 }) Writer.Write(Value);
            }
            // Rewinds the stream so UploadAtlas reads it from the count.
            Index.Position = 0;

            TheWindow.UploadAtlas(Atlas, new BinaryReader(Index));
        }

        [Fact]
        public void RunUpdatesRendersDoublesAndClosesOnRequest()
        {
            int Updates = 0, Renders = 0;
            Window TheWindow = new Window(new Size(64, 48), "BelbeTor test", null);
            Assert.Equal(64, TheWindow.MyWidth);
            Assert.Equal(48, TheWindow.MyHeight);

            string ShotPath = Path.Combine(Path.GetTempPath(), "belbetor-run.png");
            TheWindow.OnRender = (TheSeconds, TheStage) =>
            {
                Renders++;
                // Doubled red, then a full-resolution green pixel, then doubled blue on top.
                if (TheStage == RenderStage.PixelDoubling) TheWindow.FillRectangle(new Rectangle(3, 2, 2, 1), Red);
                if (TheStage == RenderStage.RawPostDoublingPreOverlay)
                {
                    TheWindow.FillRectangle(new Rectangle(20, 4, 1, 1), Green);
                    // This raw pixel is covered later by the doubled blue at logical (4,2), which
                    // fills shot pixels 8-9 by 4-5.
                    TheWindow.FillRectangle(new Rectangle(8, 4, 1, 1), Green);
                }
                if (TheStage == RenderStage.PixelDoublingOverlay) TheWindow.FillRectangle(new Rectangle(4, 2, 1, 1), Blue);
                return TheStage != RenderStage.RawPostDoublingPreOverlay;
            };
            TheWindow.OnUpdate = TheSeconds =>
            {
                Assert.True(TheSeconds > 0);
                if (++Updates < 5) return;
                Assert.True(TheWindow.Screenshot(ShotPath));
                // A folder that doesn't exist makes Screenshot return false instead of throwing.
                Assert.False(TheWindow.Screenshot("/nonexistent/folder/shot.png"));
                TheWindow.Close();
            };
            Stopwatch Clock = Stopwatch.StartNew();
            TheWindow.Run();

            // Five updates at MyFPS take at least four slots.
            Assert.Equal(5, Updates);
            Assert.True(Clock.Elapsed.TotalSeconds >= 4 / Window.MyFPS);
            Assert.True(Renders >= 4);

            Bitmap Shot = new Bitmap(ShotPath);
            Func<int, int, Color> Pixel = (TheX, TheY) => Color.FromArgb(Shot.GetPixel(TheX, TheY).ToArgb());
            // 64x48 logical pixels give a 128x96 shot.
            Assert.Equal(new Size(128, 96), Shot.Size);
            // The red rectangle (3,2,2,1) covers shot x 6-9 and y 4-5, with x 8-9 later painted
            // blue; (6,6) lies below it and stays black.
            Assert.Equal(new[] { Red, Red, Red, Red, Black }, new[] { Pixel(6, 4), Pixel(7, 4), Pixel(6, 5), Pixel(7, 5), Pixel(6, 6) });
            Assert.True(TheWindow.MySupportsAdvancedRendering);
            // The raw-stage green covers exactly one shot pixel, with its neighbours black, so
            // that stage is not doubled.
            Assert.Equal(new[] { Green, Black, Black }, new[] { Pixel(20, 4), Pixel(21, 4), Pixel(20, 5) });
            // (10,4) lies just right of the doubled blue and stays black.
            Assert.Equal(new[] { Blue, Blue, Blue, Blue, Black }, new[] { Pixel(8, 4), Pixel(9, 4), Pixel(8, 5), Pixel(9, 5), Pixel(10, 4) });
        }

        [Fact]
        public void AtlasSpritesDrawFlippedStretchedAndTinted()
        {
            // Captured during setup so the sprite-name checks can run on the window after Run
            // returns.
            Window Owner = null;
            Bitmap Shot = Shoot(TheWindow =>
            {
                Sprite Quad = TheWindow.GetSpriteByName("quad");
                TheWindow.Draw(Quad, 0, 0);
                TheWindow.Draw(Sprite.Flip(Quad, Sprite.SpriteRotation.FlipHorizontal), 4, 0);
                TheWindow.Draw(Sprite.Flip(Quad, Sprite.SpriteRotation.FlipVertical), 8, 0);
                TheWindow.Draw(Sprite.Flip(Quad, Sprite.SpriteRotation.Rotate90), 12, 0);
                // The source rectangle (1,0,1,1), taken within the sprite, picks out only its
                // green pixel, so (17,0) stays black.
                TheWindow.Draw(Quad, new Rectangle(1, 0, 1, 1), 16, 0);
                // Stretched from 2x2 to 4x4, each atlas pixel covers 2x2 logical pixels: (20,0)
                // and (21,1) red, (22,0) green, (23,3) white.
                TheWindow.Draw(Quad, new Rectangle(20, 0, 4, 4));
                // The white dot tinted with Blue has to come out pure blue.
                TheWindow.Draw(TheWindow.GetSpriteByName("dot"), 26, 0, Blue);
                // The white pixel drawn with four Green colours has to come out green.
                TheWindow.Draw(Quad, new Rectangle(1, 1, 1, 1), new Rectangle(28, 0, 1, 1), Green, Green, Green, Green);
                TheWindow.FillRectangle(new Rectangle(30, 0, 1, 1), Blue);
                // The half-transparent white is drawn over the blue just filled at (30,0).
                TheWindow.Draw(TheWindow.GetSpriteByName("half"), 30, 0);
            }, TheWindow => { UploadTestAtlas(TheWindow); Owner = TheWindow; });

            Assert.True(Owner.DoesSpriteNameExist("dot"));
            // Sprite names are matched case by case.
            Assert.False(Owner.DoesSpriteNameExist("Dot"));
            Assert.Equal(new Size(2, 2), new Size(Owner.GetSpriteByName("quad").MyWidth, Owner.GetSpriteByName("quad").MyHeight));

            Assert.Equal(new[] { Red, Green, Blue, White }, new[] { At(Shot, 0, 0), At(Shot, 1, 0), At(Shot, 0, 1), At(Shot, 1, 1) });
            Assert.Equal(new[] { Green, Red, White, Blue }, new[] { At(Shot, 4, 0), At(Shot, 5, 0), At(Shot, 4, 1), At(Shot, 5, 1) });
            Assert.Equal(new[] { Blue, White, Red, Green }, new[] { At(Shot, 8, 0), At(Shot, 9, 0), At(Shot, 8, 1), At(Shot, 9, 1) });
            // Turned a quarter: the left column (red over blue) becomes the top row.
            Assert.Equal(new[] { Blue, Red, White, Green }, new[] { At(Shot, 12, 0), At(Shot, 13, 0), At(Shot, 12, 1), At(Shot, 13, 1) });
            Assert.Equal(new[] { Green, Black }, new[] { At(Shot, 16, 0), At(Shot, 17, 0) });
            Assert.Equal(new[] { Red, Red, Green, White }, new[] { At(Shot, 20, 0), At(Shot, 21, 1), At(Shot, 22, 0), At(Shot, 23, 3) });
            Assert.Equal(new[] { Blue, Green }, new[] { At(Shot, 26, 0), At(Shot, 28, 0) });
            // Half-transparent white over blue weighs both halves alike.
            Color Half = At(Shot, 30, 0);
            Assert.True(Math.Abs(Half.R - 128) < 3 && Math.Abs(Half.G - 128) < 3 && Half.B > 250, Half.ToString());
        }

        [Fact]
        public void BadAtlasesThrow()
        {
            Window TheWindow = new Window(new Size(64, 48), "BelbeTor test", null);

            // A 16x8 atlas has to be rejected.
            Assert.ThrowsAny<Exception>(() => UploadTestAtlas(TheWindow, 16));
            // A 6x6 bitmap with an index holding only a zero count has to be rejected as well.
            Assert.ThrowsAny<Exception>(() => TheWindow.UploadAtlas(new Bitmap(6, 6), new BinaryReader(new MemoryStream(new byte[4]))));
            // A name repeated within one index throws an ArgumentException.
            Assert.ThrowsAny<ArgumentException>(() => UploadTestAtlas(TheWindow, 8, "quad", "quad"));
            // A name from an earlier atlas counts too.
            Assert.ThrowsAny<ArgumentException>(() => UploadTestAtlas(TheWindow));

            // The window is closed without Run ever being called.
            TheWindow.Close();
        }

        [Fact]
        public void PrimitivesLandWhereTheyShould()
        {
            Bitmap Shot = Shoot(TheWindow =>
            {
                // The outline includes both corner pixels (0,0) and (9,4), leaves (1,1) inside it
                // black, and touches nothing at x = 10 or y = 5.
                TheWindow.DrawRectangle(new Rectangle(0, 0, 10, 5), White);
                TheWindow.FillRectangle(new Rectangle(50, 0, 10, 10), Red, Green, Blue, White);
                // Both end points are drawn, (0,8) and (9,8), while (10,8) stays black.
                TheWindow.DrawLine(new Point(0, 8), new Point(9, 8), Green);
                TheWindow.DrawLine(new Point(11, 6), new Point(11, 15), Blue);
                TheWindow.DrawHorizontalLine(20, 29, 8, Red, Blue);
                // The same span as the line above, given from right to left, so its colours end up
                // reversed along the row.
                TheWindow.DrawHorizontalLine(29, 20, 10, Red, Blue);
                TheWindow.DrawVerticalLine(32, 0, 9, Red, Blue);
                TheWindow.DrawPoints(new[] { new Coordinate { MyX = 40, MyY = 1 }, new Coordinate { MyX = 42, MyY = 3 } }, Green);
                // CoordinateColor fields start at zero, so { MyR = 255 } is pure red and { MyB =
                // 255 } pure blue.
                TheWindow.DrawPoints(new[] { new Coordinate { MyX = 44, MyY = 1 }, new Coordinate { MyX = 46, MyY = 3 } },
                                     new[] { new CoordinateColor { MyR = 255 }, new CoordinateColor { MyB = 255 } });
                // A line that is neither horizontal nor vertical has to throw.
                Assert.ThrowsAny<Exception>(() => TheWindow.DrawLine(new Point(0, 0), new Point(3, 3), Red));
            });

            Assert.Equal(new[] { White, White, White, White, Black }, new[] { At(Shot, 0, 0), At(Shot, 9, 0), At(Shot, 0, 4), At(Shot, 9, 4), At(Shot, 1, 1) });
            Assert.Equal(new[] { Black, Black }, new[] { At(Shot, 10, 0), At(Shot, 0, 5) });
            Assert.Equal(new[] { Green, Green, Black, Blue, Blue }, new[] { At(Shot, 0, 8), At(Shot, 9, 8), At(Shot, 10, 8), At(Shot, 11, 6), At(Shot, 11, 15) });
            Assert.Equal(new[] { Green, Green, Red, Blue, Black }, new[] { At(Shot, 40, 1), At(Shot, 42, 3), At(Shot, 44, 1), At(Shot, 46, 3), At(Shot, 41, 2) });
            // Each corner of the four-colour fill has to lean toward its own colour; the white
            // corner is tested by brightness.
            Assert.True(At(Shot, 50, 0).R > 200 && At(Shot, 59, 0).G > 200 && At(Shot, 50, 9).B > 200 && At(Shot, 59, 9).GetBrightness() > 0.8);

            // Two-colour lines run from the first colour at the first point to the second at the last.
            foreach (Color End in new[] { At(Shot, 20, 8), At(Shot, 29, 10), At(Shot, 32, 0) }) Assert.True(End.R > 200 && End.B < 50, End.ToString());
            foreach (Color End in new[] { At(Shot, 29, 8), At(Shot, 20, 10), At(Shot, 32, 9) }) Assert.True(End.B > 200 && End.R < 50, End.ToString());
        }

        [Fact]
        public void ClipConfinesDrawingUntilTurnedOff()
        {
            Bitmap Shot = Shoot(TheWindow =>
            {
                // The clip is in logical pixels, so only logical 4-7 on each axis receive the red.
                TheWindow.SetClip(new Rectangle(4, 4, 4, 4));
                TheWindow.FillRectangle(new Rectangle(0, 0, 20, 20), Red);
                // Rectangle.Empty turns clipping off, so the green outside the earlier clip still
                // shows.
                TheWindow.SetClip(Rectangle.Empty);
                TheWindow.FillRectangle(new Rectangle(30, 0, 2, 2), Green);
            });

            Assert.Equal(new[] { Red, Red, Black, Black, Green }, new[] { At(Shot, 4, 4), At(Shot, 7, 7), At(Shot, 3, 4), At(Shot, 8, 8), At(Shot, 31, 1) });
        }

        [Fact]
        public void UpdateRewritesSpritePixelsWithinBounds()
        {
            // Set during setup, before the first render calls the draw lambda that uses it.
            Texture Own = null;
            Bitmap Shot = Shoot(TheWindow =>
            {
                TheWindow.Draw(TheWindow.GetSpriteByName("quad"), 0, 0);
                TheWindow.Draw(new Sprite(Own, new Rectangle(0, 0, 1, 1)), 10, 0);
            }, TheWindow =>
            {
                UploadTestAtlas(TheWindow);
                Sprite Quad = TheWindow.GetSpriteByName("quad");
                // Replaces the quad's top-right pixel, green, with blue.
                TheWindow.Update(Quad, new Rectangle(1, 0, 1, 1), new[] { Blue });
                Bitmap Patch = new Bitmap(1, 1);
                Patch.SetPixel(0, 0, Red);
                // The Bitmap overload replaces the bottom-right pixel, white, with red.
                TheWindow.Update(Quad, new Rectangle(1, 1, 1, 1), Patch);

                // A 2x1 rectangle at (1,1) runs past the edge of the 2x2 quad.
                Assert.ThrowsAny<Exception>(() => TheWindow.Update(Quad, new Rectangle(1, 1, 2, 1), new[] { Red, Red }));
                // The 1x1 patch does not match the 2x1 rectangle.
                Assert.ThrowsAny<Exception>(() => TheWindow.Update(Quad, new Rectangle(0, 0, 2, 1), Patch));

                // A bare texture, grown and refilled, draws through a sprite of its own.
                Own = new Texture(2);
                // Grows the texture from 2 to 4; the check at the end reads MySize as 4.
                Own.Resize(4);
                Own.Update(new Rectangle(0, 0, 1, 1), Window.FormatPixelData(new[] { Green }));
                // 8 bytes is two pixels' worth for a 1x1 rectangle, since FormatPixelData gives 4
                // bytes per colour.
                Assert.ThrowsAny<Exception>(() => Own.Update(new Rectangle(0, 0, 1, 1), new byte[8]));
            });

            // After both updates the quad reads red, blue over blue, red.
            Assert.Equal(new[] { Red, Blue, Blue, Red }, new[] { At(Shot, 0, 0), At(Shot, 1, 0), At(Shot, 0, 1), At(Shot, 1, 1) });
            Assert.Equal(Green, At(Shot, 10, 0));
            Assert.Equal(4, Own.MySize);
        }

        [Fact]
        public void InputArrivesAsPipeMessagesInLogicalPixels()
        {
            Window TheWindow = new Window(new Size(64, 48), "BelbeTor input", null);
            Process Robot = null;
            // Counts updates after xdotool has exited, so Run goes on pumping events for five more
            // updates before the window closes.
            int Quiet = 0;
            TheWindow.OnUpdate = TheSeconds =>
            {
                // %1 is the window the search found. Window pixel (20,30) is logical (10,15), and
                // click 4 is a wheel step up, which arrives as MouseWheel 1. Escape doesn't close
                // the window here, because OnUpdate never reads the queue.
                if (Robot == null) Robot = X11.Start("xdotool search --sync --name \"BelbeTor input\" windowfocus --sync mousemove --window %1 20 30 click 1 click 3 click 4 key a Left Escape ctrl+v shift+b Tab BackSpace Return Home End Prior Next Print F1 F12");
                else if (Robot.HasExited && ++Quiet == 5) TheWindow.Close();
            };
            TheWindow.Run();
            Assert.Equal(0, Robot.ExitCode);

            // Nothing dequeues events in this test, so MyEvents still holds every message after
            // Run.
            List<PipeMessage> Messages = TheWindow.MyEvents.ToList();
            Assert.Contains(Messages, M => M.MyType == PipeMessage.PipeMessageType.MouseMove && M.MyPointX == 10 && M.MyPointY == 15);
            Assert.Contains(Messages, M => M.MyType == PipeMessage.PipeMessageType.MouseDown && M.MyPointX == 10 && M.MyPointY == 15 && M.MyMouseButton == (byte)MouseButton.Left);
            Assert.Contains(Messages, M => M.MyType == PipeMessage.PipeMessageType.MouseUp && M.MyMouseButton == (byte)MouseButton.Right);
            Assert.Contains(Messages, M => M.MyType == PipeMessage.PipeMessageType.MouseWheel && M.MyMouseWheel == 1);

            List<string> Keys = X11.DescribeKeys(Messages);
            // ctrl+v arrives as a Paste special key between Control's down and up, and shift+b as
            // KeyPress B.
            Assert.Equal(new[] { "KeyPress a", "KeyDown Left", "KeyUp Left", "Special Escape", "KeyDown Control", "Special Paste", "KeyUp Control", "KeyDown Shift", "KeyPress B", "KeyUp Shift",
                                 "Special Tab", "Special Backspace", "Special Enter", "Special Home", "Special End", "Special PageUp", "Special PageDown", "Special Printscreen", "Special F1", "Special F12" }, Keys);
        }

        [Fact]
        public void WindowManagersCloseEndsRun()
        {
            Window TheWindow = new Window(new Size(64, 48), "BelbeTor close", null);
            int Updates = 0;
            TheWindow.OnUpdate = TheSeconds =>
            {
                // On the second update, xdotool prints the window id in decimal as the first line
                // of its output, and the window is sent the message a close button would send.
                if (++Updates == 2) X11.AskToClose(X11.Start("xdotool search --sync --name \"BelbeTor close\"").StandardOutput.ReadLine());
                // Run must end before this backstop.
                if (Updates == 64) TheWindow.Close();
            };
            TheWindow.Run();

            Assert.True(Updates < 64);
        }

        [Fact]
        public void ClipboardRoundTripsWithinAndWithOtherPrograms()
        {
            Window TheWindow = new Window(new Size(64, 48), "BelbeTor clipboard", null);
            Process Reader = null;
            string FromXclip = null, Own = null;
            TheWindow.OnUpdate = TheSeconds =>
            {
                if (Reader == null)
                {
                    // Waiting for the shell to exit means xclip has set the clipboard before
                    // GetClipboard reads it.
                    X11.Start("printf \"from xclip\" | xclip -selection clipboard >/dev/null").WaitForExit();
                    FromXclip = TheWindow.GetClipboard();
                    // The non-ASCII text checks the UTF-8 round trip both inside and outside the
                    // program.
                    TheWindow.SetClipboard("Grüße from BelbeTor");
                    Own = TheWindow.GetClipboard();
                    // xclip asks this window, so it is read while Run keeps answering.
                    Reader = X11.Start("xclip -o -selection clipboard");
                }
                else if (Reader.HasExited) TheWindow.Close();
            };
            TheWindow.Run();

            Assert.Equal("from xclip", FromXclip);
            Assert.Equal("Grüße from BelbeTor", Own);
            // Read after Run, once xclip -o has exited with the window's answer.
            Assert.Equal("Grüße from BelbeTor", Reader.StandardOutput.ReadToEnd());
        }
    }

    static class X11
    {
        /// <summary>
        /// Starts a shell command (no single quotes) that drives this display, its output
        /// captured as UTF-8.
        /// </summary>
        public static Process Start(string TheCommand)
        {
            ProcessStartInfo Info = new ProcessStartInfo("sh", "-c '" + TheCommand + "'");
            // Output can only be redirected when shell execution is turned off.
            Info.UseShellExecute = false;
            Info.RedirectStandardOutput = true;
            Info.StandardOutputEncoding = System.Text.Encoding.UTF8;
            return Process.Start(Info);
        }

        [DllImport("libX11.so.6")] static extern IntPtr XOpenDisplay(IntPtr TheName);
        [DllImport("libX11.so.6")] static extern long XInternAtom(IntPtr TheDisplay, string TheName, bool TheOnlyIfExists);
        [DllImport("libX11.so.6")] static extern int XSendEvent(IntPtr TheDisplay, long TheWindow, bool ThePropagate, long TheMask, long[] TheEvent);
        [DllImport("libX11.so.6")] static extern int XCloseDisplay(IntPtr TheDisplay);

        /// <summary>
        /// Sends TheWindow the WM_DELETE_WINDOW message a window manager's close button sends: an
        /// XClientMessageEvent, laid out in 64-bit words.
        /// </summary>
        public static void AskToClose(string TheWindow)
        {
            IntPtr Display = XOpenDisplay(IntPtr.Zero);
            // 24 longs match the size of Xlib's XEvent on 64 bits. As an XClientMessageEvent, word
            // 0 is type, 4 the window, 5 message_type, 6 format, and 7 data.l[0].
            long[] Event = new long[24];
            Event[0] = 33; // ClientMessage
            Event[4] = long.Parse(TheWindow);
            Event[5] = XInternAtom(Display, "WM_PROTOCOLS", false);
            // Format 32 makes the data be read as longs, so word 7 carries the WM_DELETE_WINDOW
            // atom.
            Event[6] = 32;
            Event[7] = XInternAtom(Display, "WM_DELETE_WINDOW", false);
            // An empty event mask sends the event to the client that created the window, which is
            // the window under test.
            XSendEvent(Display, Event[4], false, 0, Event);
            XCloseDisplay(Display);
        }

        /// <summary>
        /// The key messages among TheMessages, one line each, e.g. "KeyDown Left" or "Special Tab".
        /// </summary>
        public static List<string> DescribeKeys(IEnumerable<PipeMessage> TheMessages)
        {
            // Keeps the message types whose values lie from KeyPress to KeyUp; the expected list
            // in the input test shows that this range includes SpecialKeyPress and KeyDown.
            return TheMessages.Where(M => M.MyType >= PipeMessage.PipeMessageType.KeyPress && M.MyType <= PipeMessage.PipeMessageType.KeyUp)
                .Select(M =>
                    M.MyType == PipeMessage.PipeMessageType.KeyPress ? "KeyPress " + (char)M.MyKeyPress :
                    M.MyType == PipeMessage.PipeMessageType.SpecialKeyPress ? "Special " + (eSpecialKey)M.MySpecialKeyPress : M.MyType + " " + (eKey)M.MyKeyAction).ToList();
        }
    }
}
