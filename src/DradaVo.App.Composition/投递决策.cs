namespace DradaVo.App.Composition;

/// <summary>
/// 跨线程投递的纯决策。
///
/// <para>
/// 顺序：先看调用方是否已在 UI 线程，再看是否在关闭，否则排队。
/// </para>
/// </summary>
public static class 投递决策
{
    /// <summary>按是否在 UI 线程、是否在关闭决定投递去向。</summary>
    public static 投递去向 该怎么走(bool 在UI线程上, bool 已开始关闭, bool 已关完) =>
        在UI线程上 ? 投递去向.当场跑
        : (已开始关闭 | 已关完) ? 投递去向.丢弃因为在关闭
        : 投递去向.排到UI队列;
}
