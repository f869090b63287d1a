// Stand-in for Aspose.OCR (not served by any registry here): the licence entry point.
// No licence can be applied here: SetLicense always refuses, so the program's licence check stays in force.
using System;
using System.IO;

namespace Aspose.OCR
{
    public class License
    {
        public void SetLicense(Stream licenseStream) =>
            throw new InvalidOperationException("Aspose.OCR stand-in: no licence can be applied in this build.");
    }
}
