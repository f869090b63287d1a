using System.Drawing;
using ZXing;

namespace OMR.Recognition;

public static partial class BarcodeReaderService
{
    /// <summary>
    /// يفك الباركود (QR أو Code 128 كما يتيح BarcodeKind، أو Code 39 للأوراق الخارجية) من الصورة. يُرجع النص أو null.
    /// </summary>
    public static string? Decode(Bitmap bitmap)
    {
        var source = CreateLuminanceSource(bitmap);
        if (source == null) return null;
        // A new reader is built per call. TryHarder and AutoRotate trade speed for finding rotated
        // or faint codes, and only these three formats are tried.
        var reader = new BarcodeReaderGeneric { AutoRotate = true };
        reader.Options.TryHarder = true;
        reader.Options.PossibleFormats = new[] { BarcodeFormat.QR_CODE, BarcodeFormat.CODE_128, BarcodeFormat.CODE_39 };
        return reader.Decode(source)?.Text;
    }
}
