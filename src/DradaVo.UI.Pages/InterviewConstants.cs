/*
 * Fixed list of programming-language names offered as interview coding options.
 */
namespace DradaVo.UI.Pages;

internal static class InterviewConstants
{
    public static readonly IReadOnlyList<string> CodingOptions =
        ["Python", "C++", "Java", "JavaScript", "Go", "Swift", "TypeScript"];
}
