// Stand-in for Aspose.Pdf.Devices (not served by any registry here): renders a PDF page to PNG through Debian's pdftoppm.
using System;
using System.Diagnostics;
using System.IO;

namespace Aspose.Pdf.Devices
{
    public class Resolution
    {
        public int Value { get; }

        public Resolution(int dpi) => Value = dpi;
    }

    public class PngDevice
    {
        private readonly Resolution _resolution;

        public PngDevice(Resolution resolution) => _resolution = resolution;

        /// <summary>Writes the page of its source PDF as a PNG at the device's resolution.</summary>
        public void Process(Page page, Stream output)
        {
            // Only pages read from a PDF file can be rendered in this stub; a page added with
            // Pages.Add has no source path and throws, whereas Aspose.Pdf renders it.
            if (page.SourcePath == null) throw new InvalidOperationException("The page does not belong to an opened PDF file.");
            string prefix = Path.Combine(Path.GetTempPath(), "aspose-pdf-" + Guid.NewGuid().ToString("N"));
            var psi = new ProcessStartInfo("pdftoppm",
                $"-png -r {_resolution.Value} -f {page.Number} -l {page.Number} -singlefile \"{page.SourcePath}\" \"{prefix}\"")
            {
                UseShellExecute = false,
                RedirectStandardError = true,
                CreateNoWindow = true
            };
            try
            {
                using (var p = System.Diagnostics.Process.Start(psi))
                {
                    string error = p.StandardError.ReadToEnd();
                    p.WaitForExit();
                    if (p.ExitCode != 0 || !File.Exists(prefix + ".png"))
                        throw new InvalidOperationException($"pdftoppm failed on page {page.Number}: {error.Trim()}");
                }
                using (var png = File.OpenRead(prefix + ".png"))
                    png.CopyTo(output);
            }
            finally
            {
                if (File.Exists(prefix + ".png")) File.Delete(prefix + ".png");
            }
        }
    }
}
