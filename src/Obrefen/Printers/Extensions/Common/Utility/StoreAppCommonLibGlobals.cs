/*
 * Holds process-wide static values: the application's read-only name and version strings, plus a
 * product model name and a scan flag that any code may set.
 */
namespace Obrefen.Printers.Extensions.Common.Utility
{
    public static class StoreAppCommonLibGlobals
    {
        public static readonly string _applicationName = "ObrefenPrintExperience";
        /// <summary>
        /// Taken from VersionAndDate when the class is first initialized.
        /// </summary>
        public static readonly string _applicationVersion = VersionAndDate.VersionAndDate.XABOUT_BOX_VERSION_WO_DATE_STRING;
        /// <summary>
        /// For example "ObrefenPrintExperience v" followed by the version string.
        /// </summary>
        public static readonly string _applicationNameWithVersion = string.Format("{0} v{1}", _applicationName, _applicationVersion);
        public static string _productModelName = "";
        public static bool _isScanCompletedSuccessfully = false;
    }
}
