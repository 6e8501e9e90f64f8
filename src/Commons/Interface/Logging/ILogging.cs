namespace KubeOps.Commons.Interface.Logging;

/// <summary>
/// Log levels as bit values; a message shows when its value is at most the level of its channel.
/// </summary>
public enum LoggingLevel
{
    Error = 1,
    Warning = 2,
    Info = 4,
    Debug1 = 8,
    Debug2 = 16,
    Debug3 = 32
}

/// <summary>
/// Receives every message of the channels it is added to.
/// </summary>
public interface ILoggingObserver
{
    void Write(DateTime time, LoggingLevel level, string channel, string message, bool withTime);
}

/// <summary>
/// Logging on named channels, each with its own level and observers. The last argument of the
/// message methods tells whether the line carries its time stamp.
/// </summary>
public interface ILogging
{
    void AddChannel(string channel);
    void AddChannelObserver(string channel, ILoggingObserver observer);
    void SetLogLevel(string channel, LoggingLevel level);
    void Error(string channel, string message, bool withTime = true);
    void Warning(string channel, string message, bool withTime = true);
    void Info(string channel, string message, bool withTime = true);
    void Debug1(string channel, string message, bool withTime = true);
    void Debug2(string channel, string message, bool withTime = true);
    void Debug3(string channel, string message, bool withTime = true);
}
