using System;
using System.Collections.Generic;

namespace DradaVo.Core.Contracts;

/// <summary>
/// The panels. History is the history drawer.
/// </summary>
public enum PanelRole
{
    Login,
    Settings,
    History,
    PreInterview,
    Toolbar,
    Answer,
}

/// <summary>
/// What a panel window shows. The host calls OnAttached when it shows the panel and OnDetached when
/// it hides it.
/// </summary>
public interface IPanelContent
{
    PanelRole Role { get; }

    /// <summary>Null takes the role's default size.</summary>
    PanelSize? PreferredSize { get; }

    void OnAttached();

    void OnDetached();
}

/// <summary>
/// Shows and hides the panel windows, one per role.
/// </summary>
public interface IPanelHost
{
    void Show(PanelRole role);

    void Hide(PanelRole role);

    /// <summary>Steps the panels out of the way of a file dialog.</summary>
    void PrepareForFileDialog();

    void RestoreAfterFileDialog();

    /// <summary>Lets clicks on the answer panel pass through to the window below.</summary>
    void SetClickThrough(bool enabled);

    /// <summary>Moves the toolbar and the answer panel to a secondary display, or back.</summary>
    void UseSecondaryDisplay(bool secondary);

    /// <summary>Gives the answer panel a question box and lets its window take the keyboard, or takes them away.</summary>
    void SetAnswerManualInput(bool enabled);
}

/// <summary>
/// Whether a screen-sharing or remote-desktop program is running; Changed fires when that changes.
/// </summary>
public interface IThreatStatus
{
    bool IsThreatPresent { get; }

    event Action? Changed;
}

public interface IThreatDetector
{
    /// <summary>The names of the screen-sharing or remote-desktop programs running now.</summary>
    IReadOnlyList<string> ThreatNames { get; }
}
