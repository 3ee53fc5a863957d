namespace BrabeVik.PrintHelper
{
    /// <summary>
    /// How a failed assertion is reacted to; the native helper library returns it as an int.
    /// </summary>
    public enum AssertionActionEnumWRT : int
    {
        IGNORE_AND_CONTINUE = 0,
        THROW_EXCEPTION = 1,
        ISSUE_DEBUG_BREAK = 2,
        FIRE_BUILT_IN_ASSERTION = 3
    }

    /// <summary>
    /// The kind of assertion that failed, passed on to the native helper library as an int.
    /// </summary>
    public enum AssertionTypeEnumWRT : int
    {
    }
}
