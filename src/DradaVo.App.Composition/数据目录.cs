namespace DradaVo.App.Composition;

/// <summary>
/// **用户数据目录** —— 数据库、Keys、配置写这里，**不写 EXE 旁边**。
///
/// ★ 为什么：EXE 装在 C:\Program Files 里，当前用户没有写权限。
/// </summary>
public static class 数据目录
{
    public static string 路径 =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DradaVo");
}
