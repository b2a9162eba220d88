/*
 * Records one question-answer turn with code extract, short answer, and timestamp.
 */
using System;

namespace DradaVo.Core.Contracts;

public sealed record Turn(
    Guid Id,
    int Index,
    string Question,
    string Answer,
    string CodeExtract,
    string ShortAnswer,
    string CodeSignature,
    DateTimeOffset CreatedAt);
