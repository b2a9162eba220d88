using System;
using System.Collections.Generic;

namespace DradaVo.Core.Contracts;

/// <summary>
/// Keeps panel windows out of screen capture. The fallback binder reports IsReal false and seals
/// nothing.
/// </summary>
public interface IStealthBinder
{
    bool IsReal { get; }

    IStealthManager Manager { get; }

    /// <summary>
    /// The handle is read when sealing, so a window can be bound before its handle exists.
    /// </summary>
    IStealthWindow Bind(Func<nint> handleProvider, string tag);
}

/// <summary>
/// One panel window kept out of screen capture. Made per window by IStealthBinder.Bind.
/// </summary>
public interface IStealthWindow
{
    string Tag { get; }

    bool IsSealed { get; }

    /// <summary>
    /// Applies the capture exclusion and reads it back; true when the window is excluded.
    /// </summary>
    bool Seal();
}

/// <summary>
/// Every window the binder has bound. Taken from IStealthBinder.Manager.
/// </summary>
public interface IStealthManager
{
    IReadOnlyList<IStealthWindow> Windows { get; }
}
