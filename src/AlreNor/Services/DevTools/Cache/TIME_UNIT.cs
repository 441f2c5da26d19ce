namespace AlreNor.Services.DevTools.Cache
{
    /// <summary>
    /// Lifetime units, each worth its length in milliseconds.
    /// </summary>
    public enum TIME_UNIT : long
    {
        Milliseconds = 1,
        Seconds = 1000,
        Minutes = 60 * 1000,
        Hours = 60 * 60 * 1000,
        Days = 24 * 60 * 60 * 1000,
        Weeks = 7L * 24 * 60 * 60 * 1000,
        Month = 30L * 24 * 60 * 60 * 1000,
        Year = 365L * 24 * 60 * 60 * 1000
    }
}
