using DradaVo.Core.Contracts;

namespace DradaVo.App.Composition;

/// IResumeStore 的真值实现：提取（并整理）后的简历全文存在 数据目录 下的 resume.txt。
public sealed class 简历存储 : IResumeStore
{
    private readonly string _路径;

    public 简历存储(string 目录)
    {
        Directory.CreateDirectory(目录);
        _路径 = Path.Combine(目录, "resume.txt");
    }

    public bool Exists => File.Exists(_路径);

    public string? ReadText()
    {
        try { return File.ReadAllText(_路径); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return null; }
    }

    public string? WriteText(string text)
    {
        try
        {
            File.WriteAllText(_路径, text);
            return null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return e.Message; }
    }

    public void Delete()
    {
        try { File.Delete(_路径); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }
}
