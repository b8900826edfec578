namespace Shared.Debug
{
    /// <summary>
    /// Declaration order is the severity order that Log.Write compares against.
    /// </summary>
    public enum LogLevel
    {
        Trace,
        Debug,
        Info,
        Warn,
        Error
    }
}
