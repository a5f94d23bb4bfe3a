namespace RatforCore;

/// <summary>
/// One lexed token with the 1-based line and column where it starts.
/// </summary>
internal sealed class RatToken(string text, RatTokenKind kind, int line, int column)
{
    public string Text { get; } = text;
    public RatTokenKind Kind { get; } = kind;
    public int Line { get; } = line;
    public int Column { get; } = column;
}
