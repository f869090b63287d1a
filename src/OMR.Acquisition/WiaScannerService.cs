/*
 * Drives the Windows Image Acquisition COM automation layer through late-bound dynamic calls to
 * list scanners and to scan pages into PNG files. Both public methods create a WIA.DeviceManager
 * from its ProgID and walk its one-based DeviceInfos collection. GetDevices keeps scanner entries,
 * while Scan connects to the entry whose DeviceID matches. Scan sets device and item properties
 * through TrySetProperty, which ignores settings the device rejects, then transfers pages until
 * the loop ends or paper runs out. Failures come back as Result values rather than exceptions, and
 * paper exhaustion detected by IsOutOfPaper counts as a normal stop.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using OMR.Common;
using OMR.Common.Logging;
using OMR.Core.Entities;
using OMR.Core.Interfaces;

namespace OMR.Acquisition
{
    /// <summary>
    /// الماسح الضوئي عبر واجهة WIA (Windows Image Acquisition).
    /// يولّد الملفات الموظفة التي هي مصدر الحقيقة للمعالجة.
    /// </summary>
    public class WiaScannerService : IScannerService
    {
        #region تعريفات WIA COM

        /// <summary>CLSID للنسيق PNG عديم الخسارة.</summary>
        private const string FormatPng = "{B96B3CAF-0728-11D3-9D7B-0000F81EF32E}";

        /// <summary>نوع الجهاز: ماسح.</summary>
        private const int DeviceTypeScanner = 1;

        // معرّفات خصائص الماسح الضوئي والعناصر (WIA Item/Scanner properties)
        private const string PropColorMode = "6146";           // WIA_IPS_CUR_INTENT
        private const string PropDpiX = "6147";                // WIA_IPS_XRES
        private const string PropDpiY = "6148";                // WIA_IPS_YRES
        private const string PropDocumentHandlingSelect = "3088"; // WIA_DPS_DOCUMENT_HANDLING_SELECT

        // قيم WIA_DPS_DOCUMENT_HANDLING_SELECT
        private const int FlagFeeder = 1;   // WIA_FEEDER
        private const int FlagFlatbed = 2;  // WIA_FLATBED

        // رموز خطأ WIA
        private const uint ErrorPaperEmpty = 0x80210003;  // WIA_ERROR_PAPER_EMPTY
        private const uint ErrorNoMorePages = 0x00210001; // WIA_STATUS_END_OF_MEDIA (0x80210001 هو الخطأ العام)
        #endregion

        #region تعداد الماسحات

        /// <inheritdoc/>
        public List<ScannerDevice> GetDevices()
        {
            // Created before the try, so a failure partway through the enumeration still returns
            // the scanners already added rather than nothing.
            var result = new List<ScannerDevice>();
            try
            {
                // A null type means the WIA automation ProgID is not registered; the method then
                // returns an empty list instead of throwing.
                var deviceManagerType = Type.GetTypeFromProgID("WIA.DeviceManager");
                if (deviceManagerType == null)
                {
                    Log.Warn("WIA غير متاح على هذا النظام.");
                    return result;
                }

                dynamic deviceManager = Activator.CreateInstance(deviceManagerType);
                int count = deviceManager.DeviceInfos.Count;

                // WIA collections are one-based, so the index runs from 1 to Count inclusive.
                for (var i = 1; i <= count; i++)
                {
                    var info = deviceManager.DeviceInfos[i];
                    if ((int)info.Type != DeviceTypeScanner) continue;

                    string id = (string)info.DeviceID;
                    // Falls back to the device ID when the Name property is absent or unreadable,
                    // so every entry has a display name.
                    string name = TryGetProperty(info.Properties, "Name") ?? id;
                    result.Add(new ScannerDevice { Id = id, Name = name });
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "فشل تعداد الماسحات الضوئية");
            }
            return result;
        }
        #endregion

        #region المسح

        /// <inheritdoc/>
        public Result<List<string>> Scan(string deviceId, ScanOptions options, string outputFolder,
            IProgress<int> pageProgress = null, System.Threading.CancellationToken cancellationToken = default)
        {
            var files = new List<string>();
            try
            {
                // Creates the folder if needed and leaves an existing folder as it is.
                Directory.CreateDirectory(outputFolder);

                var deviceManagerType = Type.GetTypeFromProgID("WIA.DeviceManager");
                if (deviceManagerType == null)
                    return Result.Fail<List<string>>("خدمة WIA غير متاحة على هذا النظام.");

                dynamic deviceManager = Activator.CreateInstance(deviceManagerType);

                // البحث عن الماسح وفتحه
                dynamic device = null;
                int count = deviceManager.DeviceInfos.Count;
                for (var i = 1; i <= count; i++)
                {
                    var info = deviceManager.DeviceInfos[i];
                    // Only the first matching entry is connected; if none matches, device stays
                    // null and the scan fails below.
                    if ((string)info.DeviceID == deviceId)
                    {
                        device = info.Connect();
                        break;
                    }
                }

                if (device == null) return Result.Fail<List<string>>("الماسح الضوئي المحدد غير متصل.");

                // ضبط خصائص الماسح (Item 1 هو عنصر الصورة)
                var properties = device.Properties;
                // Feeder or flatbed is chosen once, before the page loop; if the device rejects
                // the property, scanning continues with its current setting.
                TrySetProperty(properties, PropDocumentHandlingSelect,
                    options.UseAdf ? FlagFeeder : FlagFlatbed);

                int pageIndex = 0;

                // Runs once for flatbed or single-page scans; it repeats only when both UseAdf and
                // ScanAllPages are set, and then ends when the out-of-paper catch breaks out.
                do
                {
                    // Cancellation is checked only between pages, so a transfer already in
                    // progress runs to completion before the token takes effect.
                    cancellationToken.ThrowIfCancellationRequested();

                    // The first item is read again on each pass, and its DPI and colour mode are
                    // set again before every transfer.
                    dynamic item = device.Items[1];

                    // DPI ولون الصفحة
                    TrySetProperty(item.Properties, PropDpiX, options.Dpi);
                    TrySetProperty(item.Properties, PropDpiY, options.Dpi);
                    // Color maps to 1, Grayscale to 2, and any other mode to 4.
                    TrySetProperty(item.Properties, PropColorMode,
                        options.ColorMode == ScanColorMode.Color ? 1
                            : options.ColorMode == ScanColorMode.Grayscale ? 2 : 4);

                    // مسح الصفحة — Transfer يُرجع صورة WIA
                    dynamic imageFile;
                    try
                    {
                        // Other COM errors are not caught here and reach the outer handler, which
                        // fails the whole scan even if earlier pages were already saved to disk.
                        imageFile = item.Transfer(FormatPng);
                    }
                    catch (COMException comEx) when (IsOutOfPaper(comEx))
                    {
                        // شفاء ذاتي: انفد الورق — يوقف المسح بأناقة بدل إسقاطه.
                        break;
                    }

                    // Incremented only after a successful transfer, so numbering counts saved
                    // pages starting at 1.
                    pageIndex++;
                    // Each name combines the current clock time with a three-digit page number, so
                    // page 7 becomes scan_<timestamp>_007.png; the timestamp is taken per page and
                    // can differ between pages of one run.
                    string fileName = Path.Combine(outputFolder,
                        $"scan_{DateTime.Now:yyyyMMdd-HHmmss}_{pageIndex:D3}.png");
                    imageFile.SaveFile(fileName);
                    files.Add(fileName);

                    // Reports the running count of saved pages, not a percentage.
                    pageProgress?.Report(pageIndex);
                    Log.Info("تم مسح الصفحة {Page}: {File}", pageIndex, fileName);

                } while (options.UseAdf && options.ScanAllPages);

                // Running out of paper before the first page leaves the list empty, which is
                // reported as a failure.
                return files.Count > 0
                    ? Result.Ok(files, $"تم مسح {files.Count} صفحة.")
                    : Result.Fail<List<string>>("لم تُمسح أي صفحة. تأكد من وجود أوراق في الماسح.");
            }
            catch (OperationCanceledException)
            {
                // A cancelled run that already saved pages is returned as success with those
                // files; only a cancellation with nothing saved is a failure.
                return files.Count > 0
                    ? Result.Ok(files, $"أُوقف المسح — تم حفظ {files.Count} صفحة.")
                    : Result.Fail<List<string>>("أُلغي المسح.");
            }
            catch (Exception ex)
            {
                Log.Error(ex, "فشل المسح الضوئي");
                return Result.Fail<List<string>>("فشل المسح الضوئي: " + ex.Message, ex);
            }
        }
        #endregion

        #region مساعدات COM

        /// <summary>هل الخطأ يعني نفاد الأوراق؟ (تُعدّ شفاءً لا فشلاً).</summary>
        private static bool IsOutOfPaper(COMException ex)
        {
            // ErrorCode is a signed HRESULT; casting it to uint lets it compare with the
            // hexadecimal constants, whose high bit is set for the paper-empty code.
            uint code = (uint)ex.ErrorCode;
            return code == ErrorPaperEmpty || code == ErrorNoMorePages;
        }

        /// <summary>قراءة خاصية باسمها من مجموعة خصائص WIA.</summary>
        private static string TryGetProperty(dynamic properties, string name)
        {
            try
            {
                // Matches by the property's Name text and returns the first match as a string; a
                // null value, no match or any COM error yields null.
                int count = properties.Count;
                for (var i = 1; i <= count; i++)
                {
                    dynamic prop = properties[i];
                    if ((string)prop.Name == name)
                        return prop.get_Value()?.ToString();
                }
            }
            catch (Exception) { /* الخاصية غير متاحة على هذا الجهاز */ }
            return null;
        }

        /// <summary>ضبط خاصية WIA بالمعرّف — يتجاهل ما لا يدعمه الجهاز.</summary>
        private static void TrySetProperty(dynamic properties, string propertyId, object value)
        {
            try
            {
                // Looks the property up by its numeric ID string rather than by name; any failure,
                // including an unsupported property or a rejected value, is logged at debug level
                // and otherwise ignored.
                dynamic prop = properties.get_Item(propertyId);
                prop.set_Value(value);
            }
            catch (Exception ex)
            {
                Log.Debug("تعذّر ضبط خاصية WIA {Prop}: {Error}", propertyId, ex.Message);
            }
        }
        #endregion
    }
}
