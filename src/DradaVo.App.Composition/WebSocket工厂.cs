/*
 * Creates a new lazily connecting WebSocket link for each Open call.
 */
namespace DradaVo.App.Composition;
using DradaVo.Core.Contracts;
using System.Net.WebSockets;

public sealed class WebSocket工厂 : IWebSocketFactory
{
    public IWebSocketLink Open(Uri url, IReadOnlyDictionary<string,string> headers)
        => new WebSocket连接(url, headers);
}
