namespace DradaVo.Platform.Window
{
    /// <summary>
    /// 读回的窗口显示亲和性：只认两种，其余读数由 AffinityCodec 报异常并归到 None。
    /// </summary>
    public enum AffinityState
    {
        None,
        ExcludedFromCapture,
    }
}
