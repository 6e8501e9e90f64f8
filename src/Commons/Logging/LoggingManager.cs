/*
 * Routes log messages by channel name to observers, filtered by each channel's level. AddChannel
 * registers a channel idempotently, and AddChannelObserver and SetLogLevel call it first so they
 * never hit a missing key. Write then forwards an allowed message synchronously to each observer,
 * in the order the observers were added. DefaultObserverStdout formats one such message for the
 * console.
 */
using KubeOps.Commons.Interface.Logging;

namespace KubeOps.Commons.Logging;

/// <summary>
/// The one ILogging of the process. A channel logs at Info until its level is set.
/// </summary>
public class LoggingManager : ILogging
{
    public static ILogging Instance { get; } = new LoggingManager();

    private readonly Dictionary<string, LoggingLevel> _levels = new();
    private readonly Dictionary<string, List<ILoggingObserver>> _observers = new();

    public void AddChannel(string channel)
    {
        _levels.TryAdd(channel, LoggingLevel.Info);
        _observers.TryAdd(channel, new List<ILoggingObserver>());
    }

    public void AddChannelObserver(string channel, ILoggingObserver observer)
    {
        AddChannel(channel);
        _observers[channel].Add(observer);
    }

    public void SetLogLevel(string channel, LoggingLevel level)
    {
        AddChannel(channel);
        _levels[channel] = level;
    }

    public void Error(string channel, string message, bool withTime = true) => Write(LoggingLevel.Error, channel, message, withTime);
    public void Warning(string channel, string message, bool withTime = true) => Write(LoggingLevel.Warning, channel, message, withTime);
    public void Info(string channel, string message, bool withTime = true) => Write(LoggingLevel.Info, channel, message, withTime);
    public void Debug1(string channel, string message, bool withTime = true) => Write(LoggingLevel.Debug1, channel, message, withTime);
    public void Debug2(string channel, string message, bool withTime = true) => Write(LoggingLevel.Debug2, channel, message, withTime);
    public void Debug3(string channel, string message, bool withTime = true) => Write(LoggingLevel.Debug3, channel, message, withTime);

    private void Write(LoggingLevel level, string channel, string message, bool withTime)
    {
        // A channel that was never added drops every message. Otherwise the enum values are
        // compared: at Info (4), Warning (2) passes and Debug1 (8) is dropped.
        if (!_levels.TryGetValue(channel, out var channelLevel) || level > channelLevel)
            return;
        foreach (var observer in _observers[channel])
            observer.Write(DateTime.Now, level, channel, message, withTime);
    }
}

/// <summary>
/// Writes one line per message on stdout: time, level, channel, message.
/// </summary>
public class DefaultObserverStdout : ILoggingObserver
{
    public void Write(DateTime time, LoggingLevel level, string channel, string message, bool withTime)
    {
        // The level prints by its enum name, such as "Info". Without the time, neither the stamp
        // nor its separating space is written.
        var stamp = withTime ? time.ToString("yyyy-MM-dd HH:mm:ss") + " " : "";
        Console.WriteLine($"{stamp}{level} {channel}: {message}");
    }
}
