/*
 * Supplies the real current UTC time for IClock.
 */
using System;
using DradaVo.Core.Contracts;

namespace DradaVo.App.Composition;

/// IClock 的真值实现。
public sealed class 系统时钟 : IClock
{
    public DateTimeOffset UtcNow => DateTimeOffset.UtcNow;
}
