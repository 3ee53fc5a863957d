namespace VersionAndDate
{
    /// <summary>
    /// The product version, as the version resource and the about box show it. Keep in step with
    /// Version in PrintHelper.csproj.
    /// </summary>
    public static class VersionAndDate
    {
        public const string XVERSION_NUM_STRING = "1, 0, 0, 1";
        public const string XABOUT_BOX_VERSION_WO_DATE_STRING = "1.0.0.1";
    }
}
