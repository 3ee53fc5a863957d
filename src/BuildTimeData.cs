/// <summary>
/// Names fixed when the product is built.
/// </summary>
public static class BuildTimeData
{
    public static readonly string sPrintHelperUtilitiesDll = "PrintHelperUtilities.dll";
}
