using DradaVo.Core.Contracts;

namespace DradaVo.Tests;

/// <summary>A fresh folder under /tmp for one test's data directory.</summary>
internal static class TempDir
{
    public static string Create()
    {
        var dir = Path.Combine(Path.GetTempPath(), "dradavo-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }
}

/// <summary>A clock the test moves by hand.</summary>
internal sealed class ManualClock : IClock
{
    public DateTimeOffset UtcNow { get; set; } = new(2026, 12, 14, 9, 0, 0, TimeSpan.Zero);

    public void Advance(TimeSpan by) => UtcNow += by;
}

internal sealed class FixedAppInfo(string version, string build = "4") : IAppInfo
{
    public string Version => version;

    public string Build => build;
}
