using System;
using System.Drawing;
using System.Drawing.Text;
using System.IO;
using System.Runtime.InteropServices;

namespace OMR.App.UI
{
    public static class AppTypography
    {
        public const string DefaultFamily = "Sakkal Majalla";
        private static readonly PrivateFontCollection Fonts = new PrivateFontCollection();
        private static readonly bool Mono = System.Type.GetType("Mono.Runtime") != null;

        [DllImport("gdi32.dll")]
        private static extern IntPtr AddFontMemResourceEx(IntPtr data, uint size, IntPtr reserved, ref uint count);

        static AppTypography()
        {
            foreach (var name in new[] { "majalla.ttf", "majallab.ttf" })
            {
                using var stream = typeof(AppTypography).Assembly.GetManifestResourceStream("OMR.Fonts." + name)
                    ?? throw new System.InvalidOperationException("Missing embedded font: " + name);
                var bytes = new byte[stream.Length];
                for (var offset = 0; offset < bytes.Length;)
                {
                    var read = stream.Read(bytes, offset, bytes.Length - offset);
                    if (read == 0)
                        throw new EndOfStreamException();
                    offset += read;
                }

                var pointer = Marshal.AllocCoTaskMem(bytes.Length);
                Marshal.Copy(bytes, 0, pointer, bytes.Length);
                Fonts.AddMemoryFont(pointer, bytes.Length);

                uint count = 0;
                if (!Mono && AddFontMemResourceEx(pointer, (uint)bytes.Length, IntPtr.Zero, ref count) == IntPtr.Zero)
                    throw new System.InvalidOperationException("تعذر تحميل خط التطبيق.");
            }
        }

        public static Font Create(string family, float size, FontStyle style = FontStyle.Regular) =>
            string.IsNullOrWhiteSpace(family) || string.Equals(family, DefaultFamily, System.StringComparison.OrdinalIgnoreCase)
                ? (Mono ? new Font(Fonts.Families[0].Name, size, style, GraphicsUnit.Point) : new Font(Fonts.Families[0], size, style, GraphicsUnit.Point))
                : new Font(family, size, style, GraphicsUnit.Point);
    }
}
