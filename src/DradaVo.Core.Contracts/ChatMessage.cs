/*
 * Pairs a role string with a read-only list of content parts.
 */
using System.Collections.Generic;

namespace DradaVo.Core.Contracts;

public sealed record ChatMessage(
    string Role,
    IReadOnlyList<ContentPart> Content);
