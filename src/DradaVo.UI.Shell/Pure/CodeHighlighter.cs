/*
 * Turns raw source into per-line coloured runs for display. Parse checks a small in-memory cache
 * and otherwise calls Compute, which normalizes line breaks and tabs, has Scan assign a token kind
 * to every character, splits the text into lines, and groups each line's kinds into runs through
 * RunsOf. Indentation is inferred on its own path: IndentUnitOf picks a unit from the narrowest
 * leading spaces, and IndentLevels turns each line's width into a level, filling blank lines from
 * their neighbours. Scan is one left-to-right pass, and only block comments and strings can carry
 * a token across a line break.
 */
namespace DradaVo.UI.Shell.Pure;

public readonly record struct CodeRun(int Start, int Length, CodeTokenKind Kind);

/// <summary>
/// Number counts from 1, Text has no line break and has its tabs expanded, and IndentLevel is in
/// multiples of the parse's IndentUnit.
/// </summary>
public sealed class CodeLine
{
    public CodeLine(int number, string text, IReadOnlyList<CodeRun> runs, int indentLevel)
    {
        Number = number;
        Text = text;
        Runs = runs;
        IndentLevel = indentLevel;
    }

    public int Number { get; }
    public string Text { get; }
    public IReadOnlyList<CodeRun> Runs { get; }
    public int IndentLevel { get; }
}

/// <summary>
/// MaxColumns is the character length of the longest line after tab expansion.
/// </summary>
public sealed class ParsedCode
{
    public ParsedCode(IReadOnlyList<CodeLine> lines, int indentUnit, int maxColumns)
    {
        Lines = lines;
        IndentUnit = indentUnit;
        MaxColumns = maxColumns;
    }

    public IReadOnlyList<CodeLine> Lines { get; }
    public int IndentUnit { get; }
    public int MaxColumns { get; }
}

public static class CodeHighlighter
{
    /// <summary>
    /// The cache holds at most 64 parses and evicts in insertion order; a hit does not move its
    /// key, so the oldest-added entry goes first even if it was used recently.
    /// </summary>
    private const int CacheCapacity = 64;
    private static readonly Dictionary<string, ParsedCode> Cache = new(StringComparer.Ordinal);
    private static readonly Queue<string> CacheOrder = new();
    private static readonly object CacheGate = new();

    public static ParsedCode Parse(string rawCode, CodeLanguage language)
    {
        rawCode ??= string.Empty;
        // Keys combine the language number, the length and the string hash, for example "2|10000|"
        // followed by the hash of a 10,000-character block.
        var key = (int)language + "|" + rawCode.Length + "|" + rawCode.GetHashCode();
        lock (CacheGate)
        {
            if (Cache.TryGetValue(key, out var cached))
            {
                return cached;
            }
        }

        // Parsing runs outside the lock so other callers are not held up; two threads missing on
        // the same key may both compute, the first to store keeps its entry, and the other still
        // returns its own result.
        var result = Compute(rawCode, language);

        lock (CacheGate)
        {
            if (!Cache.ContainsKey(key))
            {
                Cache[key] = result;
                CacheOrder.Enqueue(key);
                while (CacheOrder.Count > CacheCapacity)
                {
                    Cache.Remove(CacheOrder.Dequeue());
                }
            }
        }

        return result;
    }

    private static ParsedCode Compute(string rawCode, CodeLanguage language)
    {
        // Line breaks become "\n" and each tab becomes four spaces before scanning, so every later
        // index, width and column count refers to the normalized text.
        var normalized = rawCode.Replace("\r\n", "\n", StringComparison.Ordinal)
            .Replace("\r", "\n", StringComparison.Ordinal)
            .Replace("\t", "    ", StringComparison.Ordinal);
        var chars = normalized.ToCharArray();
        var kinds = Scan(chars, language);

        var lines = new List<int[]>();
        var start = 0;
        for (var i = 0; i < chars.Length; i++)
        {
            if (chars[i] != '\n') continue;
            lines.Add(new[] { start, i });
            start = i + 1;
        }
        // The last line is added after the loop, so text ending in "\n" yields a final empty line
        // and empty input yields one empty line.
        lines.Add(new[] { start, chars.Length });

        var indentUnit = IndentUnitOf(chars, lines);
        var indentLevels = IndentLevels(chars, lines, indentUnit);

        var parsedLines = new List<CodeLine>(lines.Count);
        var maxColumns = 0;
        for (var i = 0; i < lines.Count; i++)
        {
            var lineStart = lines[i][0];
            var lineEnd = lines[i][1];
            maxColumns = Math.Max(maxColumns, lineEnd - lineStart);
            parsedLines.Add(new CodeLine(i + 1, new string(chars, lineStart, lineEnd - lineStart), RunsOf(kinds, lineStart, lineEnd), indentLevels[i]));
        }
        return new ParsedCode(parsedLines, indentUnit, maxColumns);
    }

    // Run 的 Start/Length 相对当前行。
    private static IReadOnlyList<CodeRun> RunsOf(CodeTokenKind[] kinds, int start, int end)
    {
        var runs = new List<CodeRun>();
        // An empty line gets no runs at all.
        if (end <= start) return runs;
        var runStart = start;
        var runKind = kinds[start];
        for (var i = start + 1; i < end; i++)
        {
            if (kinds[i] == runKind) continue;
            // Adjacent characters of one kind merge into one run: "ab+cd" gives (0,2,Plain),
            // (2,1,Punctuation), (3,2,Plain).
            runs.Add(new CodeRun(runStart - start, i - runStart, runKind));
            runStart = i;
            runKind = kinds[i];
        }
        runs.Add(new CodeRun(runStart - start, end - runStart, runKind));
        return runs;
    }

    private static int LeadingWidth(char[] chars, int start, int end)
    {
        var width = 0;
        for (var i = start; i < end; i++)
        {
            if (chars[i] != ' ') break;
            width++;
        }
        return width;
    }

    private static bool IsBlank(char[] chars, int start, int end)
    {
        for (var i = start; i < end; i++)
        {
            if (chars[i] != ' ') return false;
        }
        return true;
    }

    /// <summary>
    /// Takes the narrowest non-zero indentation among non-blank lines: widths 2, 4 and 6 give 2.
    /// </summary>
    private static int IndentUnitOf(char[] chars, List<int[]> lines)
    {
        var smallest = int.MaxValue;
        foreach (var line in lines)
        {
            if (IsBlank(chars, line[0], line[1])) continue;
            var width = LeadingWidth(chars, line[0], line[1]);
            if (width > 0) smallest = Math.Min(smallest, width);
        }
        // No indented line, or a one-space minimum, falls back to 4, and wider units are capped at
        // 8, so a lone width of 12 gives 8.
        if (smallest == int.MaxValue || smallest < 2) return 4;
        return Math.Min(smallest, 8);
    }

    private static int[] IndentLevels(char[] chars, List<int[]> lines, int unit)
    {
        var count = lines.Count;
        var levels = new int[count];
        int?[] raw = new int?[count];
        for (var i = 0; i < count; i++)
        {
            if (IsBlank(chars, lines[i][0], lines[i][1])) continue;
            // Integer division drops partial steps: width 6 with unit 4 is level 1. Blank lines
            // stay null here.
            raw[i] = LeadingWidth(chars, lines[i][0], lines[i][1]) / unit;
        }
        // prior and later carry the nearest non-blank level from above and from below, or 0 where
        // that side has none.
        var prior = new int[count];
        var carried = 0;
        for (var i = 0; i < count; i++)
        {
            if (raw[i].HasValue) carried = raw[i].GetValueOrDefault();
            prior[i] = carried;
        }
        var later = new int[count];
        carried = 0;
        for (var i = count - 1; i >= 0; i--)
        {
            if (raw[i].HasValue) carried = raw[i].GetValueOrDefault();
            later[i] = carried;
        }
        for (var i = 0; i < count; i++)
        {
            // Blank lines take the lower neighbouring level, so a blank between levels 2 and 1
            // gets 1, and leading or trailing blanks get 0.
            levels[i] = raw[i] ?? Math.Min(prior[i], later[i]);
        }
        return levels;
    }

    private static bool IsIdentStart(char c)
    {
        return char.IsLetter(c) || c == '_' || c == '$';
    }

    private static bool IsIdentBody(char c)
    {
        return char.IsLetter(c) || char.IsNumber(c) || c == '_' || c == '$';
    }

    /// <summary>
    /// Covers forms such as 0x1F, 1e5, 3.14f and 1_000 as one number; because a to f are hex
    /// digits, "12abc" is also marked Number throughout.
    /// </summary>
    private static bool IsNumberBody(char c)
    {
        return IsAsciiHexDigit(c) || c == '.' || c == 'x' || c == 'X' || c == '_' || c == 'e' || c == 'E' || c == 'f' || c == 'F' || c == 'L' || c == 'l' || c == 'u' || c == 'U';
    }

    private static bool IsAsciiHexDigit(char c)
    {
        return (c >= '0' && c <= '9') || (c >= 'a' && c <= 'f') || (c >= 'A' && c <= 'F');
    }

    /// <summary>
    /// Returns one kind per character. Line breaks and spaces are never assigned and keep the
    /// array's default value. Branches are tried in a fixed order, so the first match wins.
    /// </summary>
    public static CodeTokenKind[] Scan(char[] chars, CodeLanguage language)
    {
        var count = chars.Length;
        var kinds = new CodeTokenKind[count];
        if (count == 0) return kinds;
        var hashComment = CodeLanguages.HashStartsComment(language);
        var tripleQuote = CodeLanguages.AllowsTripleQuoteString(language);
        var control = CodeLanguages.ControlKeywords(language);
        var keywords = CodeLanguages.Keywords(language);
        var literals = CodeLanguages.Literals(language);
        var types = CodeLanguages.BuiltinTypes(language);

        var i = 0;
        // guard holds the position where the previous pass started. If a branch ever leaves i
        // unchanged, the next pass marks that character Punctuation and steps past it, so the loop
        // always ends.
        var guard = -1;
        while (i < count)
        {
            if (i == guard)
            {
                kinds[i] = CodeTokenKind.Punctuation;
                i++;
                continue;
            }
            guard = i;
            var c = chars[i];
            if (c == '\n' || c == ' ')
            {
                i++;
                continue;
            }
            // Where '#' starts a comment, "//" is an operator (Python's integer division).
            if (c == '/' && !hashComment && i + 1 < count && chars[i + 1] == '/')
            {
                i = MarkToEol(chars, i, CodeTokenKind.Comment, kinds);
                continue;
            }
            // Only SQL treats "--" as a line comment; elsewhere each '-' falls through to
            // Punctuation.
            if (c == '-' && language == CodeLanguage.Sql && i + 1 < count && chars[i + 1] == '-')
            {
                i = MarkToEol(chars, i, CodeTokenKind.Comment, kinds);
                continue;
            }
            // Block comments apply in every language and may span lines; an unclosed one runs to
            // the end of the text.
            if (c == '/' && i + 1 < count && chars[i + 1] == '*')
            {
                kinds[i] = CodeTokenKind.Comment;
                kinds[i + 1] = CodeTokenKind.Comment;
                i += 2;
                while (i < count)
                {
                    if (chars[i] == '*' && i + 1 < count && chars[i + 1] == '/')
                    {
                        kinds[i] = CodeTokenKind.Comment;
                        kinds[i + 1] = CodeTokenKind.Comment;
                        i += 2;
                        break;
                    }
                    kinds[i] = CodeTokenKind.Comment;
                    i++;
                }
                continue;
            }
            if (c == '#')
            {
                // Where '#' does not start a comment, it marks the rest of the line as Meta.
                i = MarkToEol(chars, i, hashComment ? CodeTokenKind.Comment : CodeTokenKind.Meta, kinds);
                continue;
            }
            if (c == '"' || c == '\'' || c == '`')
            {
                i = ScanString(chars, i, tripleQuote, kinds);
                continue;
            }
            if (char.IsNumber(c))
            {
                var numStart = i;
                while (i < count && IsNumberBody(chars[i])) kinds[i++] = CodeTokenKind.Number;
                // char.IsNumber also accepts non-ASCII digits that IsNumberBody rejects, so this
                // fallback marks that one character and moves on.
                if (i == numStart)
                {
                    kinds[i] = CodeTokenKind.Number;
                    i++;
                }
                continue;
            }
            if (c == '@')
            {
                kinds[i] = CodeTokenKind.Meta;
                i++;
                while (i < count && IsIdentBody(chars[i])) kinds[i++] = CodeTokenKind.Meta;
                continue;
            }
            if (IsIdentStart(c))
            {
                var wordStart = i;
                while (i < count && IsIdentBody(chars[i])) i++;
                var word = new string(chars, wordStart, i - wordStart);
                var kind = Classify(word, chars, i, control, keywords, literals, types);
                for (var j = wordStart; j < i; j++) kinds[j] = kind;
                continue;
            }
            kinds[i] = CodeTokenKind.Punctuation;
            i++;
        }
        return kinds;
    }

    /// <summary>
    /// Stops at the line break without marking it and returns its index, so the main loop handles
    /// the '\n' next.
    /// </summary>
    private static int MarkToEol(char[] chars, int start, CodeTokenKind kind, CodeTokenKind[] kinds)
    {
        var i = start;
        while (i < chars.Length && chars[i] != '\n')
        {
            kinds[i] = kind;
            i++;
        }
        return i;
    }

    private static int ScanString(char[] chars, int start, bool allowTriple, CodeTokenKind[] kinds)
    {
        var count = chars.Length;
        var quote = chars[start];
        var i = start;
        // Triple quotes apply only when the language allows them, and never to backticks. Such a
        // string may span lines and, if unclosed, runs to the end of the text.
        if (allowTriple && quote != '`' && i + 2 < count && chars[i + 1] == quote && chars[i + 2] == quote)
        {
            kinds[i] = CodeTokenKind.String;
            kinds[i + 1] = CodeTokenKind.String;
            kinds[i + 2] = CodeTokenKind.String;
            i += 3;
            while (i < count)
            {
                if (chars[i] == quote && i + 2 < count && chars[i + 1] == quote && chars[i + 2] == quote)
                {
                    kinds[i] = CodeTokenKind.String;
                    kinds[i + 1] = CodeTokenKind.String;
                    kinds[i + 2] = CodeTokenKind.String;
                    return i + 3;
                }
                kinds[i] = CodeTokenKind.String;
                i++;
            }
            return i;
        }
        kinds[i] = CodeTokenKind.String;
        i++;
        while (i < count)
        {
            var c = chars[i];
            // A single-quoted-style string ends at a line break, which stays unmarked, even
            // without a closing quote.
            if (c == '\n') return i;
            // A backslash marks itself and the next character, so an escaped quote does not close
            // the string, and a backslash before a line break carries the string onto the next
            // line.
            if (c == '\\' && i + 1 < count)
            {
                kinds[i] = CodeTokenKind.String;
                kinds[i + 1] = CodeTokenKind.String;
                i += 2;
                continue;
            }
            kinds[i] = CodeTokenKind.String;
            i++;
            // The closing quote is marked before this check, so it counts as part of the string.
            if (c == quote) return i;
        }
        return i;
    }

    private static CodeTokenKind Classify(string word, char[] chars, int after, IReadOnlySet<string> control, IReadOnlySet<string> keywords, IReadOnlySet<string> literals, IReadOnlySet<string> types)
    {
        // The sets are checked in the order control flow, literals, keywords, types, and literals
        // share the Keyword kind.
        if (control.Contains(word)) return CodeTokenKind.ControlFlow;
        if (literals.Contains(word)) return CodeTokenKind.Keyword;
        if (keywords.Contains(word)) return CodeTokenKind.Keyword;
        if (types.Contains(word)) return CodeTokenKind.Type;
        // Next, a word followed by '(' after optional spaces is a Function. This is checked before
        // capitalisation, so "Foo (" is a Function while "Foo" alone is a Type.
        var j = after;
        while (j < chars.Length && chars[j] == ' ') j++;
        if (j < chars.Length && chars[j] == '(') return CodeTokenKind.Function;
        // A single capital letter such as T stays Plain; only longer capitalised words count as
        // types.
        if (word.Length > 1 && char.IsUpper(word[0])) return CodeTokenKind.Type;
        return CodeTokenKind.Plain;
    }
}
