/*
 * Stand-in for the APIUpdater.Framework library: log levels, least severe first.
 */
namespace APIUpdater.Framework.Log
{
    public enum LogLevel
    {
        Debug,
        Info,
        Warning,
        Error
    }
}
