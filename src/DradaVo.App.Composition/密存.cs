using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using DradaVo.Core.Contracts;

namespace DradaVo.App.Composition;

/// ISecureStore 的真值实现：每个键一个文件，放在 数据目录 下的 secure/。
///
/// ★ Windows 上用 DPAPI 按当前用户加密（换个用户、换台机器都解不开）；没有 DPAPI 的系统上存明文。
/// 解不开的文件当作没存过。
public sealed class 密存 : ISecureStore
{
    private readonly string _目录;

    public 密存(string 目录)
    {
        _目录 = Path.Combine(目录, "secure");
        Directory.CreateDirectory(_目录);
    }

    public string? Read(SecureKey key)
    {
        try
        {
            var 路径 = 路径Of(key);
            if (!File.Exists(路径)) return null;
            var 字节 = File.ReadAllBytes(路径);
            if (OperatingSystem.IsWindows()) 字节 = ProtectedData.Unprotect(字节, null, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(字节);
        }
        catch (Exception) { return null; }
    }

    public string? Write(SecureKey key, string value)
    {
        try
        {
            var 字节 = Encoding.UTF8.GetBytes(value);
            if (OperatingSystem.IsWindows()) 字节 = ProtectedData.Protect(字节, null, DataProtectionScope.CurrentUser);
            File.WriteAllBytes(路径Of(key), 字节);
            return null;
        }
        catch (Exception e) { return e.Message; }
    }

    public string? Delete(SecureKey key)
    {
        try
        {
            File.Delete(路径Of(key));
            return null;
        }
        catch (Exception e) { return e.Message; }
    }

    /// <summary>
    /// Named by value, so the names that share a slot (LicenseSession / LicenseToken / TrialToken) share one file.
    /// </summary>
    private string 路径Of(SecureKey key) => Path.Combine(_目录, ((int)key).ToString(CultureInfo.InvariantCulture) + ".bin");
}
