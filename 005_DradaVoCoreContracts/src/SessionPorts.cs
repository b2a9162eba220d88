namespace DradaVo.Core.Contracts;

/// <summary>
/// Opens and settles realtime transcription sessions; one per session.
/// </summary>
public interface ITranscribeSession
{
}

/// <summary>
/// What can be read of the orchestrator, and it notifies. Taken from IUiCommands.State.
/// </summary>
public interface IOrchestratorState
{
}
