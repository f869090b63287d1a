// Stand-in for Aspose.Pdf (not served by any registry here): a page, its size, margins and image paragraphs.
using System.Collections.Generic;
using System.IO;

namespace Aspose.Pdf
{
    public class Page
    {
        internal string SourcePath;
        internal int Number;
        internal double Width = PageSize.A4.Width, Height = PageSize.A4.Height;

        public PageInfo PageInfo { get; } = new PageInfo();
        public Paragraphs Paragraphs { get; } = new Paragraphs();

        /// <summary>Page size in points.</summary>
        public void SetPageSize(double width, double height) { Width = width; Height = height; }
    }

    public class PageInfo
    {
        public MarginInfo Margin { get; set; } = new MarginInfo(0, 0, 0, 0);
    }

    public class MarginInfo
    {
        public double Left, Bottom, Right, Top;

        public MarginInfo(double left, double bottom, double right, double top)
        {
            Left = left; Bottom = bottom; Right = right; Top = top;
        }
    }

    public class PageSize
    {
        /// <summary>A4 in points (210 × 297 mm).</summary>
        public static readonly PageSize A4 = new PageSize { Width = 595.28, Height = 841.89 };

        public double Width { get; private set; }
        public double Height { get; private set; }
    }

    public class Paragraphs
    {
        internal readonly List<Image> Images = new List<Image>();

        public void Add(Image image) => Images.Add(image);
    }

    /// <summary>An image paragraph drawn FixWidth × FixHeight points.</summary>
    public class Image
    {
        internal byte[] Data;

        public Stream ImageStream { get; set; }
        public double FixWidth { get; set; }
        public double FixHeight { get; set; }
    }
}
