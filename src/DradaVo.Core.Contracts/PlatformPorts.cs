using System;
using System.Collections.Generic;

namespace DradaVo.Core.Contracts;

/// <summary>
/// One diagnostic line at a time; the sink decides where it goes.
/// </summary>
public interface ILogSink
{
    void Write(string line);
}

public interface IClock
{
    DateTimeOffset UtcNow { get; }
}

/// <summary>
/// Disposing the returned handle cancels the timer.
/// </summary>
public interface IScheduler
{
    IDisposable After(TimeSpan delay, Action run);

    IDisposable Every(TimeSpan interval, TimeSpan tolerance, Action run);
}

/// <summary>
/// Typed preference values under string keys. A TryGet returns null when the key is missing or
/// holds a value of another type.
/// </summary>
public interface IPreferences
{
    string? TryGetString(string key);

    void SetString(string key, string value);

    bool? TryGetBool(string key);

    void SetBool(string key, bool value);

    double? TryGetDouble(string key);

    void SetDouble(string key, double value);

    IReadOnlyDictionary<string, object?>? TryGetMap(string key);

    void SetMap(string key, IReadOnlyDictionary<string, object?> value);

    void Remove(string key);
}

/// <summary>
/// Version and build of the running app, as shown to the user and sent to the servers.
/// </summary>
public interface IAppInfo
{
    string Version { get; }

    string Build { get; }
}
