/*
 * Opens a 160x120 window, paints three 8x8 sprites into an atlas in code and uploads them with a
 * binary index of names and rectangles, then hands Run two callbacks. The render callback draws
 * the sprites, a flipped arrow, two rectangles and four points, and only in the PixelDoubling
 * stage. The update callback empties the window's event queue each time, printing every message
 * and acting on three special keys. The atlas has to be uploaded before GetSpriteByName is called,
 * since the sprite names come from its index.
 */
using System;
using System.Drawing;
using System.IO;

namespace BelbeTor.Example
{
    /// <summary>
    /// The caller's part of BelbeTor and no more: a window, a small atlas made in code, a few
    /// drawings, and every event printed. Escape quits, F2 saves a screenshot, Ctrl+V prints the
    /// clipboard.
    /// </summary>
    static class Program
    {
        /// <summary>
        /// Each sprite is 8x8, drawn with one letter per pixel: R red, Y yellow, B blue, W white.
        /// </summary>
        static readonly string[][] MySprites =
        {
            new[] { "heart", ".RR..RR.", "RRRRRRRR", "RRWRRRRR", "RRRRRRRR", ".RRRRRR.", "..RRRR..", "...RR...", "........" },
            new[] { "gem", "...BB...", "..BBBB..", ".BBWBBB.", "BBBBBBBB", ".BBBBBB.", "..BBBB..", "...BB...", "........" },
            new[] { "arrow", "...Y....", "..YY....", ".YYYYYYY", "YYYYYYYY", ".YYYYYYY", "..YY....", "...Y....", "........" },
        };

        static void Main()
        {
            Window TheWindow = new Window(new Size(160, 120), "BelbeTor example", null);
            UploadAtlas(TheWindow);

            Sprite Heart = TheWindow.GetSpriteByName("heart");
            Sprite Gem = TheWindow.GetSpriteByName("gem");
            Sprite Arrow = TheWindow.GetSpriteByName("arrow");
            // The arrow's rows put its tip on the left, so this horizontally flipped copy points
            // right.
            Sprite Back = Sprite.Flip(Arrow, Sprite.SpriteRotation.FlipHorizontal);
            // Coordinate holds shorts in the window's logical pixels, so every point lies inside
            // 160x120.
            Coordinate[] Stars = { new Coordinate { MyX = 100, MyY = 70 }, new Coordinate { MyX = 110, MyY = 80 }, new Coordinate { MyX = 120, MyY = 72 }, new Coordinate { MyX = 130, MyY = 84 } };

            TheWindow.OnRender = (TheSeconds, TheStage) =>
            {
                // Every other stage draws nothing and returns false.
                if (TheStage != RenderStage.PixelDoubling) return false;

                TheWindow.Draw(Heart, 10, 10);
                TheWindow.Draw(Gem, 30, 10);
                TheWindow.Draw(Arrow, 50, 10);
                TheWindow.Draw(Back, 70, 10);
                TheWindow.FillRectangle(new Rectangle(10, 40, 30, 20), Color.SeaGreen);
                TheWindow.DrawRectangle(new Rectangle(50, 40, 30, 20), Color.Gold);
                TheWindow.DrawPoints(Stars, Color.White);
                return true;
            };

            TheWindow.OnUpdate = TheSeconds =>
            {
                // Draining the whole queue on each update keeps messages from piling up between
                // frames.
                while (TheWindow.MyEvents.Count > 0)
                {
                    PipeMessage Message = TheWindow.MyEvents.Dequeue();
                    Console.WriteLine(Describe(Message));

                    // Each message has already been printed, so anything that is not a special key
                    // needs nothing more.
                    if (Message.MyType != PipeMessage.PipeMessageType.SpecialKeyPress) continue;
                    switch ((eSpecialKey)Message.MySpecialKeyPress)
                    {
                        case eSpecialKey.Escape:
                            TheWindow.Close();
                            // Return rather than break: any events still queued stay unread once
                            // the window is closing.
                            return;
                        case eSpecialKey.F2:
                            // The file goes next to the executable, and each F2 overwrites the
                            // last shot.
                            string ShotPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "screenshot.png");
                            Console.WriteLine(TheWindow.Screenshot(ShotPath) ? "Screenshot saved to " + ShotPath : "Screenshot failed");
                            break;
                        case eSpecialKey.Paste:
                            // GetClipboard can give null when the clipboard can't be read, and the
                            // concatenation then prints an empty value.
                            Console.WriteLine("Clipboard: " + TheWindow.GetClipboard());
                            break;
                    }
                }
            };

            TheWindow.Run();
        }

        /// <summary>
        /// Paints the sprites side by side into a 32x32 atlas and writes its index as UploadAtlas
        /// reads it: a count, then each name with its Left, Top, Width and Height.
        /// </summary>
        static void UploadAtlas(Window TheWindow)
        {
            // 32 pixels across holds four 8x8 sprites in one row; the three used fill the top-left
            // 24x8 and leave the rest transparent.
            Bitmap Atlas = new Bitmap(32, 32);
            MemoryStream Index = new MemoryStream();
            BinaryWriter Writer = new BinaryWriter(Index);
            // The index opens with the sprite count as a 32-bit integer.
            Writer.Write(MySprites.Length);

            for (int i = 0; i < MySprites.Length; i++)
            {
                // String 0 of each sprite is its name, so row y is string 1 + y. For example, gem
                // (i = 1) at x = 3, y = 2 reads 'W' from ".BBWBBB." and sets atlas pixel (11, 2)
                // white.
                for (int y = 0; y < 8; y++)
                    for (int x = 0; x < 8; x++)
                        Atlas.SetPixel(8 * i + x, y, ColorOf(MySprites[i][1 + y][x]));

                // A length-prefixed name, then Left, Top, Width and Height as integers; the arrow
                // (i = 2) gets 16, 0, 8, 8.
                Writer.Write(MySprites[i][0]);
                Writer.Write(8 * i);
                Writer.Write(0);
                Writer.Write(8);
                Writer.Write(8);
            }

            // Rewinds the stream so the reader starts at the count.
            Index.Position = 0;
            TheWindow.UploadAtlas(Atlas, new BinaryReader(Index));
        }

        static Color ColorOf(char TheLetter)
        {
            switch (TheLetter)
            {
                case 'R': return Color.Red;
                case 'Y': return Color.Yellow;
                case 'B': return Color.RoyalBlue;
                case 'W': return Color.White;
                // A dot or any unlisted letter is a fully transparent pixel.
                default: return Color.FromArgb(0, 0, 0, 0);
            }
        }

        /// <summary>
        /// Builds one printable line per message; the default case covers KeyDown, KeyUp and any
        /// other type, shown with its eKey name.
        /// </summary>
        static string Describe(PipeMessage TheMessage)
        {
            switch (TheMessage.MyType)
            {
                case PipeMessage.PipeMessageType.MouseDown:
                case PipeMessage.PipeMessageType.MouseUp:
                    return TheMessage.MyType + " " + (MouseButton)TheMessage.MyMouseButton + " at " + TheMessage.MyPointX + "," + TheMessage.MyPointY;
                case PipeMessage.PipeMessageType.MouseMove:
                    return "MouseMove at " + TheMessage.MyPointX + "," + TheMessage.MyPointY;
                case PipeMessage.PipeMessageType.MouseWheel:
                    return "MouseWheel " + TheMessage.MyMouseWheel;
                case PipeMessage.PipeMessageType.KeyPress:
                    return "KeyPress '" + (char)TheMessage.MyKeyPress + "'";
                case PipeMessage.PipeMessageType.SpecialKeyPress:
                    return "SpecialKeyPress " + (eSpecialKey)TheMessage.MySpecialKeyPress;
                default:
                    return TheMessage.MyType + " " + (eKey)TheMessage.MyKeyAction;
            }
        }
    }
}
