using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using DradaVo.Core.Contracts;

namespace DradaVo.Core.License;

/// <summary>
/// 协议信封 <c>{ "v": 2, "payload": … }</c> 里 payload 的密封：内层 JSON 用 AES-256-GCM 加密，
/// payload = Base64(nonce[12] ‖ tag[16] ‖ 密文)。客户端与服务端共用同一把协议密钥。
/// 解不开（被改过、截断、不是 Base64、内层不是 JSON 对象）一律返回 null。
/// 静态方法给本模块直接调用；实例即 <see cref="IWireCrypto"/>，给实时转写会话用。
/// </summary>
public sealed class WireCrypto : IWireCrypto
{
    private const int NonceSize = 12;
    private const int TagSize = 16;
    private static readonly byte[] Key = SHA256.HashData(Encoding.UTF8.GetBytes("DradaVo wire envelope v2"));

    public static string? Encrypt(IReadOnlyDictionary<string, object?> payload)
    {
        try
        {
            var plain = Encoding.UTF8.GetBytes(JsonMap.Serialize(payload));
            var sealedBytes = new byte[NonceSize + TagSize + plain.Length];
            var nonce = sealedBytes.AsSpan(0, NonceSize);
            RandomNumberGenerator.Fill(nonce);
            using var aes = new AesGcm(Key, TagSize);
            aes.Encrypt(nonce, plain, sealedBytes.AsSpan(NonceSize + TagSize), sealedBytes.AsSpan(NonceSize, TagSize));
            return Convert.ToBase64String(sealedBytes);
        }
        catch (Exception)
        {
            return null;
        }
    }

    public static IReadOnlyDictionary<string, object?>? Decrypt(string sealedPayload)
    {
        try
        {
            var bytes = Convert.FromBase64String(sealedPayload);
            if (bytes.Length < NonceSize + TagSize) return null;
            var plain = new byte[bytes.Length - NonceSize - TagSize];
            using var aes = new AesGcm(Key, TagSize);
            aes.Decrypt(bytes.AsSpan(0, NonceSize), bytes.AsSpan(NonceSize + TagSize), bytes.AsSpan(NonceSize, TagSize), plain);
            return JsonMap.Parse(Encoding.UTF8.GetString(plain));
        }
        catch (Exception)
        {
            return null;
        }
    }

    string? IWireCrypto.Encrypt(IReadOnlyDictionary<string, object?> payload) => Encrypt(payload);

    IReadOnlyDictionary<string, object?>? IWireCrypto.Decrypt(string sealedPayload) => Decrypt(sealedPayload);
}
