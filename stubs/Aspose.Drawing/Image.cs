// Stand-in for Aspose.Drawing (not served by any registry here): Image.FromFile with its size, handed on to System.Drawing.
using System;

namespace Aspose.Drawing
{
    public sealed class Image : IDisposable
    {
        private readonly System.Drawing.Image _image;

        private Image(System.Drawing.Image image) => _image = image;

        public static Image FromFile(string filename) => new Image(System.Drawing.Image.FromFile(filename));

        public int Width => _image.Width;
        public int Height => _image.Height;

        public void Dispose() => _image.Dispose();
    }
}
