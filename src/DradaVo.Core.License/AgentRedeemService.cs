using DradaVo.Core.Contracts;

namespace DradaVo.Core.License
{
    /// <summary>
    /// 代理兑换通道的一次应答。兑换刻意不接（见 契约豁免表），通道今天没人提供。
    /// </summary>
    public sealed record AgentRedeemResponse;

    /// <summary>
    /// 代理兑换服务：只有 LicenseModule.Create 拿到通道时才构造。
    /// </summary>
    public sealed class AgentRedeemService : IRedeemService
    {
        private readonly IAgentRedeemChannel _channel;
        private readonly IPreferences _prefs;
        private readonly Action<string>? _log;

        public AgentRedeemService(IAgentRedeemChannel channel, IPreferences prefs, Action<string>? log = null)
        {
            _channel = channel;
            _prefs = prefs;
            _log = log;
        }
    }
}
