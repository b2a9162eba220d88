using DradaVo.Core.Contracts;

namespace DradaVo.App.Composition;

/// IDeviceIdentityProvider 的真值实现。
///
/// ★ 设备号首次启动时生成，存在 数据目录 下的 device-id，此后不变 —— 一机一码认的就是它。
public sealed class 设备身份 : IDeviceIdentityProvider
{
    public 设备身份(string 目录)
    {
        Directory.CreateDirectory(目录);
        var 路径 = Path.Combine(目录, "device-id");
        var 已有 = File.Exists(路径) ? File.ReadAllText(路径).Trim() : "";
        if (已有.Length == 0)
        {
            已有 = Guid.NewGuid().ToString("N").ToUpperInvariant();
            File.WriteAllText(路径, 已有);
        }
        DeviceId = 已有;
    }

    public string DeviceId { get; }

    public string DeviceName => Environment.MachineName;

    public PlatformKind Platform => PlatformKind.Windows;
}
