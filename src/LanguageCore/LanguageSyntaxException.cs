namespace LanguageCore;

/// <summary>
/// Thrown when source text cannot be translated; the diagnostic says what went wrong and where.
/// </summary>
public sealed class LanguageSyntaxException(LanguageDiagnostic diagnostic) : Exception(diagnostic.Message)
{
    public LanguageDiagnostic Diagnostic { get; } = diagnostic;
}
