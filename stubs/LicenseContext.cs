// Stand-in for EPPlus 5's licence setting (OfficeOpenXml.LicenseContext and the static ExcelPackage.LicenseContext),
// which EPPlus 4.5.3.3 lacks and does not need; the Excel work itself is EPPlus 4.5.3.3's.
namespace OfficeOpenXml
{
    public enum LicenseContext
    {
        /// <summary>
        /// Only Commercial exists here; EPPlus 5 also defines NonCommercial.
        /// </summary>
        Commercial
    }

    public static class ExcelPackageLicenseContext
    {
        private static LicenseContext licenseContext;

        extension(ExcelPackage)
        {
            public static LicenseContext LicenseContext
            {
                get => licenseContext;
                set => licenseContext = value;
            }
        }
    }
}
