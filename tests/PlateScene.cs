using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Dalledor.Imaging;
using Recar2.Algorithms;

namespace Recar2.Tests
{
    /// <summary>
    /// Draws scenes with plates as the engine reads them: a white box (6n + 1)c x 9c on a darker background,
    /// with the black 5x7-cell glyphs of <see cref="PlateGlyphs"/>; a space leaves its place blank.
    /// </summary>
    internal static class PlateScene
    {
        public const int Width = 320;
        public const int Height = 240;
        public const int Cell = 3;

        public static Matrix Background()
        {
            return TestKernel.Gray(Width, Height, (x, y) => 100);
        }

        public static Matrix WithPlate(string text, int left, int top, Matrix image = null)
        {
            image = image ?? Background();
            // Each glyph takes 6 cells (5 wide plus a gap) and one more cell closes the right
            // edge. For example, 8 characters give 49 cells, so the box is 147 x 27 px.
            Fill(image, new Rectangle(left, top, (6 * text.Length + 1) * Cell, 9 * Cell), (x, y) => 255);
            for (var i = 0; i < text.Length; i++)
            {
                // A character without a glyph, such as a space, leaves its place white.
                if (!PlateGlyphs.Table.TryGetValue(text[i], out var glyph))
                    continue;
                for (var row = 0; row < 7; row++)
                    for (var column = 0; column < 5; column++)
                        if (glyph[row][column] == '#')
                            Fill(image, new Rectangle(left + Cell + 6 * Cell * i + column * Cell, top + Cell + row * Cell, Cell, Cell), (x, y) => 0);
            }
            return image;
        }

        /// <summary>
        /// A car-like object: a 200x120 checkerboard of dark and light (never white) squares.
        /// </summary>
        public static Matrix WithObject(int top, string plate = null)
        {
            var image = Background();
            // 8-px squares of 20 and 180, below 255, so the object never passes for plate white.
            Fill(image, new Rectangle(60, top, 200, 120), (x, y) => (x / 8 + y / 8) % 2 == 0 ? (byte)20 : (byte)180);
            // The plate starts at x 86 and y top + 60, inside the object's 60..260 range.
            return plate == null ? image : WithPlate(plate, 86, top + 60, image);
        }

        /// <summary>
        /// Empty view, the plate moving down through it, empty view again.
        /// </summary>
        public static IEnumerable<Matrix> PlateMovingDown(string text)
        {
            // 17 frames in all: 3 blank, 8 with the plate top at 20, 40 … 160, then 6 blank. The
            // lowest plate ends at 187, inside the 240-px height.
            return Blank(3).Concat(Enumerable.Range(0, 8).Select(i => WithPlate(text, 80, 20 + 20 * i))).Concat(Blank(6));
        }

        public static IEnumerable<Matrix> Blank(int count)
        {
            return Enumerable.Range(0, count).Select(i => Background());
        }

        private static void Fill(Matrix image, Rectangle rect, System.Func<int, int, byte> pixel)
        {
            // Clipping to the image keeps plates that are partly outside from writing past Data.
            rect.Intersect(new Rectangle(0, 0, image.Width, image.Height));
            for (var y = rect.Top; y < rect.Bottom; y++)
                for (var x = rect.Left; x < rect.Right; x++)
                    image.Data[y * image.Width + x] = pixel(x, y);
        }
    }
}
