/*
 * Derives the version and build strings exposed through IAppInfo from the entry assembly's
 * attributes, once in the constructor, and optionally logs a warning when the version looks like
 * an SDK default.
 */
using System.Globalization;
using System.Reflection;
using DradaVo.Core.Contracts;

namespace DradaVo.App.Composition;

/// <summary>
/// **版本号的唯一赋予口**。
///
/// ★ 版本从**入口程序集**解析，不取底座库的：信息版本去掉 `+` 之后的提交哈希，
/// 构建号取程序集版本的修订号（没有则取构建号）。
/// 版本号是 SDK 默认值时，在日志里提醒一句。
/// </summary>
public sealed class 应用信息 : IAppInfo
{
    private readonly string _version;
    private readonly string _build;

    public 应用信息(Action<string>? 日志 = null)
    {
        var 入口 = Assembly.GetEntryAssembly();

        var 信息版本 = 入口?.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        if (信息版本 != null)
        {
            var 加号 = 信息版本.IndexOf('+');
            // Drops the build-metadata suffix, so "1.4.0+a1b2c3" becomes "1.4.0"; a '+' at index 0
            // is left in place.
            if (加号 > 0) 信息版本 = 信息版本.Substring(0, 加号);
        }
        _version = string.IsNullOrWhiteSpace(信息版本) ? "0.0.0" : 信息版本;

        var 程序集版本 = 入口?.GetName().Version;
        _build = 程序集版本 is null
            ? "0"
            : (程序集版本.Revision <= 0 ? 程序集版本.Build : 程序集版本.Revision).ToString(CultureInfo.InvariantCulture);

        if ((_version is "0.0.0" or "1.0.0") && 日志 != null)
            日志("[App] ⚠\uFE0F 版本号是 SDK 默认值（" + _version + "）—— **分不出是 `Directory.Build.props` 没填，还是填了默认值**。别拿这个值当发布版本；版本比较也会因此失准。");
    }

    public string Version => _version;
    public string Build => _build;
}
