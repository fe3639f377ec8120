/*
 * Names the cursor shapes a window can be asked for and three rendering stages.
 */
using System.Runtime.CompilerServices;

namespace BelbeTor
{
    public enum Cursors
    {
        TextSelection,
        Normal,
        HSplit
    }

    public enum RenderStage
    {
        PixelDoubling,
        PixelDoublingOverlay,
        RawPostDoublingPreOverlay,
    }
}
