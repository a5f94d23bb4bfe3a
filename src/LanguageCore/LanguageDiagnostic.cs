namespace LanguageCore;

/// <summary>
/// A message tied to a 1-based source line and column, with its severity such as "Error".
/// </summary>
public sealed class LanguageDiagnostic(string message, int line, int column, string severity)
{
    public string Message { get; } = message;
    public int Line { get; } = line;
    public int Column { get; } = column;
    public string Severity { get; } = severity;
}
