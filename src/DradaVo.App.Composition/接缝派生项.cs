namespace DradaVo.App.Composition;

/// <summary>
/// 一个从接缝实例上派生出来的接口：<paramref name="从接缝取"/> 给出从接缝取出它的方式。
/// </summary>
public sealed record 接缝派生项(
    System.Type 接口类型,
    System.Func<object, object> 从接缝取);
