namespace DradaVo.UI.Shell.Pure;

/// <summary>回答里的一段：文本段或代码段；代码段带围栏上声明的语言。</summary>
public sealed record AnswerSegment(int Id, bool IsCode, string Text, CodeLanguage? Language);
