using DradaVo.Core.Contracts;
using Microsoft.Extensions.DependencyInjection;

namespace DradaVo.Core.Realtime;

/// <summary>
/// DI wiring for the realtime-STT slice.
/// </summary>
public static class ServiceCollectionExtensions
{
    /// <summary>Registers the STT transport/lifecycle services and the <see cref="QuestionListener"/>.</summary>
    /// <param name="post">
    /// 把调度器回调转到执行/UI 上下文的方式（<see cref="UiPostingScheduler"/> 的投递方）。
    /// 为 null 时在首次解析调度器时捕获 <see cref="System.Threading.SynchronizationContext.Current"/>；
    /// 此时若没有同步上下文，回调就地执行并记录警告。
    /// </param>
    public static IServiceCollection AddRealtime(
        this IServiceCollection services, Action<Action>? post = null)
    {
        // The shared scheduler is built lazily, so with no post delegate the synchronization
        // context is taken from whichever thread first resolves RealtimeSchedulerHolder, not from
        // the thread calling AddRealtime.
        if (services is null)
            throw new ArgumentNullException(nameof(services));
        services.AddSingleton(sp =>
        {
            var log = sp.GetService<ILogSink>();
            var dispatcher = post;
            if (dispatcher is null)
            {
                dispatcher = UiPostingScheduler.CaptureCurrentContext(out var captured);
                if (!captured)
                {
                    log?.Write(
                        "[RealtimeTranscribe] ⚠️ post 未传入且解析时没有同步上下文 → 调度器回调将就地执行"
                            + "（线程池线程上改状态：就绪超时 / 等最终稿 / 看门狗 / OnUtteranceReady）。"
                            + "真机上应在接线处传投递器，或在 UI 线程上做首次解析。");
                }
            }
            // A single holder means RealtimeTranscribeService and QuestionListener get the same
            // UiPostingScheduler and post through the same dispatcher.
            return new RealtimeSchedulerHolder(
                new UiPostingScheduler(sp.GetRequiredService<IScheduler>(), dispatcher));
        });

        services.AddSingleton<ITranscribeSession>(sp => new TranscribeSessionService(
            sp.GetRequiredService<IHttpTransport>(),
            sp.GetRequiredService<ISecureStore>(),
            sp.GetRequiredService<IDeviceIdentityProvider>(),
            sp.GetRequiredService<IWireCrypto>(),
            sp.GetRequiredService<IPreferences>(),
            sp.GetRequiredService<IAppInfo>(),
            sp.GetRequiredService<ILogSink>()));

        services.AddSingleton(sp => new RealtimeTranscribeService(
            sp.GetRequiredService<ITranscribeSession>(),
            sp.GetRequiredService<IWebSocketFactory>(),
            sp.GetRequiredService<IClock>(),
            sp.GetRequiredService<RealtimeSchedulerHolder>().Scheduler,
            sp.GetRequiredService<ILicenseQuery>(),
            sp.GetRequiredService<IPreferences>(),
            sp.GetRequiredService<ILogSink>()));

        // Both interfaces resolve the existing RealtimeTranscribeService singleton, so
        // transcription and settlement share one instance's state.
        services.AddSingleton<IRealtimeTranscribe>(sp =>
            sp.GetRequiredService<RealtimeTranscribeService>());

        services.AddSingleton<ISessionSettlement>(sp =>
            sp.GetRequiredService<RealtimeTranscribeService>());

        services.AddSingleton<IQuestionListener>(sp => new QuestionListener(
            sp.GetRequiredService<ISystemAudioCapture>(),
            sp.GetRequiredService<IRealtimeTranscribe>(),
            sp.GetRequiredService<ILocalTranscriber>(),
            sp.GetRequiredService<ILanguagePreferences>(),
            sp.GetRequiredService<IClock>(),
            sp.GetRequiredService<RealtimeSchedulerHolder>().Scheduler,
            sp.GetRequiredService<ILogSink>()));

        // The capture outcome lives on the same singleton instance as the listener; register the
        // interface SEPARATELY via a cast so the two never get independently-constructed sister
        // instances with diverging lifecycle state.
        services.AddSingleton<IQuestionCaptureOutcome>(sp =>
            (QuestionListener)sp.GetRequiredService<IQuestionListener>());

        return services;
    }

    // Holds the UiPostingScheduler over the supplied IScheduler so every consumer shares one
    // instance.
    internal sealed class RealtimeSchedulerHolder
    {
        /// <summary>
        /// Scheduler is the wrapping UiPostingScheduler, not the raw IScheduler registered in the
        /// container.
        /// </summary>
        public RealtimeSchedulerHolder(IScheduler scheduler) => Scheduler = scheduler;
        public IScheduler Scheduler { get; }
    }
}
