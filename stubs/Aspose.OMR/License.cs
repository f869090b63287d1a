// Stand-in for Aspose.OMR (not served by any registry here): the licence entry point.
// No licence can be applied here: SetLicense always refuses, so the program's licence check stays in force.
using System;
using System.IO;

namespace Aspose.OMR
{
    public class License
    {
        public void SetLicense(Stream licenseStream) =>
            throw new InvalidOperationException("Aspose.OMR stand-in: no licence can be applied in this build.");
    }
}
