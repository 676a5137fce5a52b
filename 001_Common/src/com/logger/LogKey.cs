namespace Common.com.logger
{
    /// <summary>
    /// Key of a log entry's contents.
    /// </summary>
    public class LogKey
    {
    }
}
