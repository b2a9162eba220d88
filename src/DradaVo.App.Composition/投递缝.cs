namespace DradaVo.App.Composition;

/// <summary>
/// 一条需要投递到 UI 线程的组合根方法：所在程序集、方法名与原因。
/// </summary>
public sealed record 投递缝(
    string 程序集,
    string 方法,
    string 说明);
