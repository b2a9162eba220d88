/*
 * Maps a code fence tag or, failing that, the code's own text to a CodeLanguage, and supplies
 * per-language rules and word sets. FromTag handles the declared tag and returns null when it does
 * not recognise it, which leaves Detect to guess from content. The extension methods then answer
 * whether # starts a comment and whether triple-quote strings are allowed, and return the keyword,
 * control-keyword, literal and builtin-type sets. The two keyword sets are rebuilt on every call,
 * while the literal and builtin-type sets are single static sets that every language shares.
 */
namespace DradaVo.UI.Shell.Pure;

/// <summary>
/// 代码块可识别的语言。
/// </summary>
public enum CodeLanguage
{
    /// <summary>
    /// Plain is what Detect returns when none of its content markers match.
    /// </summary>
    Python, Java, Cpp, CSharp, JavaScript, Go, Swift, Rust, Kotlin, Sql, Shell, Plain,
}

public static class CodeLanguages
{
    /// <summary>
    /// Matching is ordinal and case-sensitive, so "True" and "true" each have to be listed on their
    /// own.
    /// </summary>
    private static readonly HashSet<string> LiteralSet = new(StringComparer.Ordinal)
    {
        "true", "false", "True", "False", "None", "nil", "null", "NULL",
        "undefined", "self", "this", "super", "nullptr",
    };

    /// <summary>
    /// This set is shared by every language, because BuiltinTypes ignores its argument.
    /// </summary>
    private static readonly HashSet<string> BuiltinTypeSet = new(StringComparer.Ordinal)
    {
        "int", "long", "short", "float", "double", "char", "bool", "boolean", "byte", "string",
        "String", "Int", "Double", "Bool", "Character", "void", "size_t", "uint", "int8", "int16",
        "int32", "int64", "uint8", "uint32", "uint64", "vector", "map", "set", "list", "dict", "tuple",
        "deque", "unordered_map", "unordered_set", "pair", "queue", "stack", "priority_queue",
        "Array", "Dictionary", "Set", "List", "Map", "HashMap", "HashSet", "ArrayList", "LinkedList",
        "Optional", "Integer", "Long", "Boolean", "Object", "TreeNode", "ListNode", "Node",
    };

    /// <summary>声明的标签映射到语言；不认识返回 null，交给内容判断。</summary>
    public static CodeLanguage? FromTag(string rawTag)
    {
        // A null tag becomes empty, and the tag is trimmed and lowercased, so " Python3 " maps to
        // Python; an empty tag reaches the default branch and yields null.
        var tag = (rawTag ?? string.Empty).Trim().ToLowerInvariant();
        switch (tag)
        {
            case "python": case "py": case "python3": return CodeLanguage.Python;
            case "java": return CodeLanguage.Java;
            // C and Objective-C tags are folded into Cpp.
            case "c": case "cc": case "cpp": case "c++": case "cxx": case "objc": case "objective-c":
                return CodeLanguage.Cpp;
            case "cs": case "csharp": case "c#": return CodeLanguage.CSharp;
            // TypeScript tags are grouped under JavaScript.
            case "js": case "jsx": case "ts": case "tsx": case "javascript": case "typescript": case "node":
                return CodeLanguage.JavaScript;
            case "go": case "golang": return CodeLanguage.Go;
            case "swift": return CodeLanguage.Swift;
            case "rust": case "rs": return CodeLanguage.Rust;
            case "kotlin": case "kt": return CodeLanguage.Kotlin;
            case "sql": case "postgresql": case "mysql": case "postgres": return CodeLanguage.Sql;
            case "sh": case "bash": case "zsh": case "shell": return CodeLanguage.Shell;
            default: return null;
        }
    }

    /// <summary>content-based：语言标签不可用时的回退推断。</summary>
    public static CodeLanguage Detect(string code)
    {
        var sample = code ?? string.Empty;
        // Only the first 1500 characters are scanned, which keeps detection cost bounded on long
        // blocks.
        if (sample.Length > 1500) sample = sample[..1500];

        // The first matching test wins, so order decides ties: code containing both "#include" and
        // "public class" is Cpp, and "func f() { x := 1 }" is Go before the Swift test is ever
        // reached.
        if (sample.Contains("#include") || sample.Contains("std::") || sample.Contains("vector<")) return CodeLanguage.Cpp;
        if (sample.Contains("public class ") || sample.Contains("System.out.print") || sample.Contains("public static void main")) return CodeLanguage.Java;
        if (sample.Contains("package main") || (sample.Contains("func ") && sample.Contains(":="))) return CodeLanguage.Go;
        if (sample.Contains("fn ") && sample.Contains("let mut")) return CodeLanguage.Rust;
        if (sample.Contains("func ") && (sample.Contains("guard let") || sample.Contains("-> [") || sample.Contains("var "))) return CodeLanguage.Swift;
        // Swift is tested earlier, so Swift code with "func" and "var " is already claimed before
        // its "self." could make it Python.
        if (sample.Contains("def ") || sample.Contains("elif ") || sample.Contains("self.")) return CodeLanguage.Python;
        if (sample.Contains("Console.WriteLine") || sample.Contains("namespace ")) return CodeLanguage.CSharp;
        // A C# snippet with "=>" but no Console.WriteLine or "namespace " falls through to here
        // and is classed as JavaScript.
        if (sample.Contains("=>") || sample.Contains("function ") || sample.Contains("const ") || sample.Contains("console.log")) return CodeLanguage.JavaScript;
        // SQL needs both "select " and "from " in any letter case; it is tested last, so a Python
        // block that contains them is already Python.
        if (sample.Contains("select ", StringComparison.OrdinalIgnoreCase) && sample.Contains("from ", StringComparison.OrdinalIgnoreCase)) return CodeLanguage.Sql;
        return CodeLanguage.Plain;
    }

    /// <summary>该语言里 # 是不是注释：python / shell / plain。</summary>
    public static bool HashStartsComment(this CodeLanguage lang) =>
        lang is CodeLanguage.Python or CodeLanguage.Shell or CodeLanguage.Plain;

    /// <summary>
    /// Only Python and Plain treat triple quotes as a string delimiter.
    /// </summary>
    public static bool AllowsTripleQuoteString(this CodeLanguage lang) =>
        lang == CodeLanguage.Python || lang == CodeLanguage.Plain;

    /// <summary>控制流关键字：通用集合加上各语言的补充。</summary>
    public static IReadOnlySet<string> ControlKeywords(this CodeLanguage lang)
    {
        // A fresh set is built on each call, so the UnionWith calls below never alter another
        // language's result.
        var words = new HashSet<string>(StringComparer.Ordinal)
        {
            "if", "else", "for", "while", "return", "break", "continue", "switch", "case", "default", "do",
            "try", "catch", "finally", "throw", "throws", "yield", "await", "guard", "defer", "goto", "match", "when",
        };
        switch (lang)
        {
            case CodeLanguage.Python: words.UnionWith(new[] { "elif", "except", "raise", "pass", "with", "assert" }); break;
            case CodeLanguage.Go: words.UnionWith(new[] { "range", "select", "fallthrough", "go" }); break;
            // "match" is already in the base set, so for it this union changes nothing.
            case CodeLanguage.Rust: words.UnionWith(new[] { "loop", "match" }); break;
            // These words are uppercase and matched ordinally, so lowercase "select" counts as a
            // control word only for Go, which adds it above.
            case CodeLanguage.Sql: words.UnionWith(new[] { "SELECT", "FROM", "WHERE", "GROUP", "ORDER", "HAVING", "JOIN", "LEFT", "RIGHT", "INNER", "OUTER", "ON", "LIMIT", "UNION" }); break;
            // Plain adds the Python, Go and Rust extras because the real language is unknown.
            case CodeLanguage.Plain: words.UnionWith(new[] { "elif", "except", "raise", "pass", "with", "range", "loop" }); break;
        }
        return words;
    }

    public static IReadOnlySet<string> Keywords(this CodeLanguage lang)
    {
        // "return" and "throws" also appear in ControlKeywords, so a word can belong to both sets.
        var words = new HashSet<string>(StringComparer.Ordinal)
        {
            "class", "struct", "enum", "interface", "extends", "implements", "import", "from", "as",
            "in", "is", "new", "delete", "public", "private", "protected", "static", "final", "const",
            "let", "var", "func", "function", "def", "return", "void", "extern", "inline", "virtual",
            "override", "abstract", "typedef", "using", "namespace", "template", "typename", "operator",
            "package", "module", "export", "async", "lambda", "global", "nonlocal", "type", "where",
            "impl", "trait", "mut", "pub", "fn", "val", "object", "init", "deinit", "throws",
            "rethrows", "some", "any", "extension", "protocol", "subscript", "get", "set",
        };
        switch (lang)
        {
            case CodeLanguage.Python:
                // "def" and "lambda" are already in the base set; only del, and, or and not are
                // new for Python.
                words.UnionWith(new[] { "def", "lambda", "del", "and", "or", "not" });
                break;
            case CodeLanguage.Plain:
                words.UnionWith(new[] { "and", "or", "not", "del" });
                break;
        }
        return words;
    }

    /// <summary>
    /// The language argument is unused, so every language gets the same literal set.
    /// </summary>
    public static IReadOnlySet<string> Literals(this CodeLanguage lang) => LiteralSet;
    public static IReadOnlySet<string> BuiltinTypes(this CodeLanguage lang) => BuiltinTypeSet;
}
