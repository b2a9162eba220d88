namespace DradaVo.App.Composition;

/// <summary>
///   这是什么：一条 UI 派送的纯判定结果——挂进来的闭包该去哪。
///   为什么存在：把"已整合则当场跑，否则排队，已关闭则作罢"抽成可判定的纯逻辑，壳侧只负责
///   "真去执行"或"真去排队"。它本身不执行任何闭包、不碰 WPF、不碰线程，因此不绑运行时。
/// </summary>
public enum 投递去向
{
    /// <summary>当前线程已整合，闭包当场跑。</summary>
    当场跑,
    /// <summary>未整合，闭包该排到 UI 队列。</summary>
    排到UI队列,
    /// <summary>主线程整合态已关闭，闭包该被丢弃。</summary>
    丢弃因为在关闭,
}
