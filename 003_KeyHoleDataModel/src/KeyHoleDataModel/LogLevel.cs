/*
 * Severity levels in rising order; Logger.Log drops messages below the configured minimum.
 */
namespace KeyHoleDataModel
{
    public enum LogLevel
    {
        Debug = 0,
        Info = 1,
        Warning = 2,
        Error = 3
    }
}
