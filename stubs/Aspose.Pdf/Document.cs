// Stand-in for Aspose.Pdf (not served by any registry here): Document, its pages and their images.
// Reading counts the pages with PDFsharp; writing lays each page's images out with PDFsharp, top-down from the margin.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace Aspose.Pdf
{
    public class Document : IDisposable
    {
        public PageCollection Pages { get; } = new PageCollection();

        public Document() { }

        /// <summary>Opens an existing PDF: one Page per page of the file (rendered later by Devices.PngDevice).</summary>
        public Document(string path)
        {
            using (var pdf = PdfReader.Open(path, PdfDocumentOpenMode.Import))
                for (int i = 1; i <= pdf.PageCount; i++)
                    Pages.List.Add(new Page { SourcePath = Path.GetFullPath(path), Number = i });
        }

        /// <summary>Takes in the images added so far: their streams are read now, so callers may close them.</summary>
        public void ProcessParagraphs()
        {
            foreach (var page in Pages)
                foreach (var image in page.Paragraphs.Images)
                    if (image.Data == null && image.ImageStream != null)
                    {
                        var copy = new MemoryStream();
                        image.ImageStream.CopyTo(copy);
                        image.Data = copy.ToArray();
                    }
        }

        public void Save(string path)
        {
            ProcessParagraphs();
            using (var pdf = new PdfDocument())
            {
                foreach (var page in Pages)
                {
                    var target = pdf.AddPage();
                    target.Width = XUnit.FromPoint(page.Width);
                    target.Height = XUnit.FromPoint(page.Height);
                    using (var gfx = XGraphics.FromPdfPage(target))
                    {
                        var margin = page.PageInfo.Margin;
                        double y = margin.Top;
                        foreach (var image in page.Paragraphs.Images)
                        {
                            if (image.Data == null) continue;
                            using (var ms = new MemoryStream(image.Data))
                            using (var ximg = XImage.FromStream(ms))
                                gfx.DrawImage(ximg, margin.Left, y, image.FixWidth, image.FixHeight);
                            y += image.FixHeight;
                        }
                    }
                }
                pdf.Save(path);
            }
        }

        public void Dispose() => Pages.List.Clear();
    }

    public class PageCollection : IEnumerable<Page>
    {
        internal readonly List<Page> List = new List<Page>();

        /// <summary>Adds a blank A4 page.</summary>
        public Page Add()
        {
            var page = new Page();
            List.Add(page);
            return page;
        }

        public IEnumerator<Page> GetEnumerator() => List.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
