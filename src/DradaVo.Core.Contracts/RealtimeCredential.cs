/*
 * Bundles the session id, secret, model name and WebSocket address for opening a realtime session.
 */
using System;

namespace DradaVo.Core.Contracts;

public sealed record RealtimeCredential(
    string SessionId,
    string ClientSecret,
    string Model,
    Uri WebSocketUrl);
