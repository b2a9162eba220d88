using System;
using System.Collections.Generic;
using System.Threading.Tasks;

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

/// <summary>
/// What a capture of the screen shows where the panels are.
/// </summary>
public enum StealthVerdict
{
    /// <summary>The capture sees what lies behind the panels.</summary>
    Hidden,

    /// <summary>The capture sees the panels.</summary>
    Leaked,

    /// <summary>The capture sees a uniform box where the panels are.</summary>
    BlackBoxed,

    /// <summary>Could not be judged; never a pass.</summary>
    Unknown,
}

/// <summary>
/// Checks, by capturing the screen, that the panels stay out of screen capture.
/// </summary>
public interface IStealthVerifier
{
    Task<StealthVerdict> VerifyAsync();
}
