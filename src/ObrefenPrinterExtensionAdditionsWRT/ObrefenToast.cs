using BrabeVik.PrintHelper;

namespace ObrefenPrinterExtensionAdditionsWRT
{
    /// <summary>
    /// Toasts for failed assertions. The helper has no toast host, so the toast's text goes to the
    /// log.
    /// </summary>
    public static class ObrefenToast
    {
        public static string GetToastAssertArgumentDesignator()
        {
            return "assert";
        }

        public static void DisplayToast(string sArgumentDesignator, string sToastMessage, string sTitle, string sFullMessage)
        {
            Logging.LogErr(string.Format("[Toast {0}] {1}: {2} ({3})", sArgumentDesignator, sTitle, sToastMessage, sFullMessage));
        }
    }
}
