/*
 * Loads images embedded in the assembly as manifest resources: the application icon under a fixed
 * name, and branding bitmaps under a name prefix. A missing resource throws
 * InvalidOperationException instead of returning null.
 */
using System.Drawing;

namespace OMR.App.UI
{
    public static class BrandAssets
    {
        public const string ProductName = "راصد نور — التصحيح الآلي";

        public static Icon CreateIcon()
        {
            using var stream = typeof(BrandAssets).Assembly.GetManifestResourceStream("OMR.App.Resources.Application.ico")
                ?? throw new System.InvalidOperationException("أيقونة التطبيق المدمجة غير موجودة.");
            using var icon = new Icon(stream, new Size(32, 32));
            // The 32x32 icon is cloned so the caller owns a copy that outlives the disposed stream
            // and source icon.
            return (Icon)icon.Clone();
        }

        public static Bitmap Load(string file)
        {
            using var stream = typeof(BrandAssets).Assembly.GetManifestResourceStream("OMR.App.Resources.Brand." + file)
                ?? throw new System.InvalidOperationException("Missing branding resource: " + file);
            using var source = Image.FromStream(stream);
            // Copying into a new Bitmap detaches the image from the stream, which is disposed on
            // return.
            return new Bitmap(source);
        }
    }
}
