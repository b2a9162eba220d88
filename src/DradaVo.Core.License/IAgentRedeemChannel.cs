/*
 * Declares a single asynchronous operation that submits a redeem code.
 */
using System.Threading.Tasks;

namespace DradaVo.Core.License
{
    public interface IAgentRedeemChannel
    {
        Task<AgentRedeemResponse> SubmitAsync(string code);
    }
}
