/*
 * Fixed list of seven coding language names, and a default that appears in it.
 */
using System.Collections.Generic;

namespace DradaVo.Core.Contracts;

public static class CodingLanguages
{
    public const string Default = "Python";

    public static readonly IReadOnlyList<string> All =
    [
        "Python",
        "C++",
        "Java",
        "JavaScript",
        "Go",
        "Swift",
        "TypeScript",
    ];
}
