// Stand-in for Aspose.Drawing (not served by any registry here): the Rectangle that OMR.Recognition passes to Aspose.OCR.
namespace Aspose.Drawing
{
    public struct Rectangle
    {
        public Rectangle(int x, int y, int width, int height)
        {
            X = x;
            Y = y;
            Width = width;
            Height = height;
        }

        public int X { get; }
        public int Y { get; }
        public int Width { get; }
        public int Height { get; }
    }
}
