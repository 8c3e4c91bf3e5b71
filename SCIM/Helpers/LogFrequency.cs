namespace SCIM.Helpers
{
    /// <summary>
    /// How often LogManager starts a new log file.
    /// </summary>
    public enum LogFrequency
    {
        Hourly,
        Daily,
        Weekly
    }
}
