/*
 * Checks the translator directly, without the console. Valid source must produce output that
 * contains a given C fragment, and bad source must throw LanguageSyntaxException carrying the
 * expected line, column and message.
 */
using LanguageCore;
using Xunit;

namespace RatforCore.Tests;

public sealed class RatforTranslatorTests
{
    /// <summary>
    /// Assert.Contains matches a fragment, so each case pins one detail of the output, such as an
    /// include, a declaration, keyword case or case-label layout.
    /// </summary>
    [Theory]
    [InlineData("x = RANDOM_RANGE(1, 6)\n", "#include <stdint.h>\nstatic int32_t rb_random_range(int32_t, int32_t);\n")]
    [InlineData("while (1) {\n    BREAK\n    Continue\n}\n", "{\n    break;\n    continue;\n}\n")]
    [InlineData("x = sqrt(2.0)\n", "#include <math.h>\n\nint main(void)\n")]
    [InlineData("while (getchar() .ne. 10) n = n + 1\n", "#include <stdio.h>\n")]
    [InlineData("switch (x) {\ncase 1:\ncase 2:\n    y = 1\n}\n", "    case 1:\n    case 2:\n    y=1;\n")]
    [InlineData("x = i.eq.1.or.i.eq.2\n", "x=i==1||i==2;")]
    public void EmitsValidC(string source, string expected) => Assert.Contains(expected, new RatforTranslator(source).Translate());

    [Theory]
    [InlineData("x = \"abc\n", 1, 5, "Unterminated string or character literal.")]
    [InlineData("x = 1\n/* open\n\n", 2, 1, "Unterminated block comment.")]
    [InlineData("x = 1\ncase 1:\n", 2, 1, "case/default is only valid inside switch.")]
    [InlineData("while (1) {\n    break x\n}\n", 2, 11, "Unexpected token after 'break'.")]
    [InlineData("if () x = 1\n", 1, 5, "if condition cannot be empty.")]
    [InlineData("switch (x) {\n    y = 1\n    case 1:\n}\n", 2, 5, "A switch body must begin with case or default.")]
    [InlineData("x = 1\ny = f(x\n", 2, 1, "Unclosed expression delimiter.")]
    public void ReportsErrorsWhereTheyAre(string source, int line, int column, string message)
    {
        LanguageSyntaxException exception = Assert.Throws<LanguageSyntaxException>(() => new RatforTranslator(source).Translate());

        // All three values are compared as one tuple, so a failure shows line, column and message
        // together.
        Assert.Equal((line, column, message), (exception.Diagnostic.Line, exception.Diagnostic.Column, exception.Diagnostic.Message));
    }
}
