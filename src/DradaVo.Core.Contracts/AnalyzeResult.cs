/*
 * Holds an analysis answer, its language, and an optional token count.
 */
namespace DradaVo.Core.Contracts;

public sealed record AnalyzeResult(
    string Answer,
    string Language,
    int? TokensUsed);
