/*
 * Carriers for service calls: batch progress counters, scanner identity, scan settings and image
 * preprocessing switches. They have no behaviour beyond defaults and one ToString override.
 */
using OMR.Core.Entities;

namespace OMR.Core.Interfaces
{
    /// <summary>تقدّم معالجة الدفعة.</summary>
    public class BatchProgress
    {
        public int   Total       { get; set; }
        public int   Done        { get; set; }
        public int   Recognized  { get; set; }
        public int   NeedsReview { get; set; }
        public int   Errors      { get; set; }
        public string? CurrentImage { get; set; }
    }

    public class ScannerDevice
    {
        public string Id   { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// String conversion yields the device name instead of the type name.
        /// </summary>
        public override string ToString() => Name;
    }

    public class ScanOptions
    {
        /// <summary>
        /// By default a scan is 300 dpi, greyscale, through the document feeder, and takes every
        /// page.
        /// </summary>
        public int              Dpi      { get; set; } = 300;
        public ScanColorMode    ColorMode { get; set; } = ScanColorMode.Grayscale;
        public bool             UseAdf   { get; set; } = true;
        public bool             ScanAllPages { get; set; } = true;
    }

    /// <summary>المعالجة الأولية قبل التصحيح.</summary>
    public class PreprocessOptions
    {
        public bool Grayscale { get; set; } = true;
        public bool Denoise { get; set; }
        public bool AutoContrast { get; set; } = true;
        public bool Deskew { get; set; } = true;      // محاذاة بعد الميل
        public bool Sharpen { get; set; }
    }
}
