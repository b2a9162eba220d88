/*
 * Exception carrying an error kind, an optional status code and an optional body.
 */
using System;

namespace DradaVo.Core.Contracts;

public sealed class ApiException : Exception
{
    public ApiErrorKind Kind { get; }

    public int? StatusCode { get; }

    public string? Body { get; }

    /// <summary>
    /// Message and inner pass to the base Exception; the rest are stored unchanged.
    /// </summary>
    public ApiException(
        ApiErrorKind kind,
        string message,
        int? statusCode = null,
        string? body = null,
        Exception? inner = null)
        : base(message, inner)
    {
        Kind = kind;
        StatusCode = statusCode;
        Body = body;
    }
}
