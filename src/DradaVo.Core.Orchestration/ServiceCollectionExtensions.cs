using System;
using DradaVo.Core.Contracts;
using Microsoft.Extensions.DependencyInjection;

namespace DradaVo.Core.Orchestration;

public static class ServiceCollectionExtensions
{
    /// <summary>
    ///     Registers the orchestrator as itself and as IUiCommands (its State is the IOrchestratorState).
    /// </summary>
    /// <param name="post">Runs an action on the UI thread: streamed answers and listener changes go through it.</param>
    public static IServiceCollection AddOrchestration(this IServiceCollection services, Action<Action> post)
    {
        if (services == null) throw new ArgumentNullException(nameof(services));
        services.AddSingleton(sp => new Orchestrator(
            sp.GetRequiredService<IQuestionListener>(),
            sp.GetRequiredService<IQuestionCaptureOutcome>(),
            sp.GetRequiredService<IAIChat>(),
            sp.GetRequiredService<IScreenCapture>(),
            sp.GetRequiredService<IImageRecompressor>(),
            sp.GetRequiredService<IInterviewSessionStore>(),
            sp.GetRequiredService<IPanelHost>(),
            sp.GetRequiredService<ILanguagePreferences>(),
            sp.GetRequiredService<ILicenseService>(),
            sp.GetRequiredService<ISessionSettlement>(),
            sp.GetRequiredService<ITranscribeSession>(),
            sp.GetRequiredService<ILogSink>(),
            post));
        services.AddSingleton<IUiCommands>(sp => sp.GetRequiredService<Orchestrator>());
        return services;
    }
}
