using System.Globalization;
using DradaVo.Core.Contracts;

namespace DradaVo.App.Composition;

/// ILogSink 的真值实现：每行带本地时间戳，追加到 数据目录 下的 logs/dradavo.log。
///
/// ★ 写不进去就丢掉这一行 —— 日志出错不能拖垮调用方。
public sealed class 文件日志 : ILogSink
{
    private readonly string _路径;
    private readonly object _门 = new();

    public 文件日志(string 目录)
    {
        var 日志目录 = Path.Combine(目录, "logs");
        Directory.CreateDirectory(日志目录);
        _路径 = Path.Combine(日志目录, "dradavo.log");
    }

    public void Write(string line)
    {
        var 行 = DateTimeOffset.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture) + " " + line + Environment.NewLine;
        lock (_门)
        {
            try { File.AppendAllText(_路径, 行); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }
}
