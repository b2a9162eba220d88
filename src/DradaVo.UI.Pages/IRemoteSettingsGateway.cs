using DradaVo.Core.Contracts;

namespace DradaVo.UI.Pages;

public interface IRemoteSettingsGateway
{
    Task<RemoteSettings> FetchAsync();
    Task<string> UpdateAsync(RemoteSettings settings);
}
