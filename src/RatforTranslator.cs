/*
 * Translates source in a small structured language into a single C program, with every statement
 * placed in the body of int main(void). The constructor lexes the whole text into a token list
 * that ends in an End token. Translate then walks that list with a cursor. Each Parse method
 * consumes its construct and appends indented C lines to an output buffer, while define lines go
 * to a separate directives buffer. Render copies expressions through almost token for token,
 * rewriting dotted operators and known helper-call names. Only after parsing does Translate scan
 * the tokens to choose headers and helper prototypes and assemble the final text.
 */
using System.Text;
using System.Text.RegularExpressions;
using LanguageCore;

namespace RatforCore;

internal sealed class RatforTranslator
{
    /// <summary>
    /// Dotted operators and truth words map to their C spelling. Lookup ignores case, so ".LT."
    /// works like ".lt.", and the truth words become the integers 1 and 0.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> Operators = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        [".lt."] = "<", [".le."] = "<=", [".eq."] = "==", [".ne."] = "!=", [".ge."] = ">=", [".gt."] = ">",
        [".and."] = "&&", [".or."] = "||", [".not."] = "!", [".true."] = "1", [".false."] = "0"
    };

    /// <summary>
    /// Maps a helper name to the C function it is renamed to and the prototype declared for it.
    /// Lookup is case-sensitive. Keys that already equal their function name are not renamed, but
    /// they still get a prototype when called.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, (string Function, string Prototype)> Builtins = new Dictionary<string, (string, string)>(StringComparer.Ordinal)
    {
        ["ARG_COUNT"] = ("rb_args_count", "int rb_args_count(void);"),
        ["ARG"] = ("rb_args_get", "const char *rb_args_get(int);"),
        ["JSON_READ_FILE"] = ("rb_json_read_file", "int rb_json_read_file(const char *, char *, size_t);"),
        ["JSON_WRITE_FILE"] = ("rb_json_write_file", "int rb_json_write_file(const char *, const char *);"),
        ["JSON_GET_STRING"] = ("rb_json_get_string", "int rb_json_get_string(const char *, const char *, char *, size_t);"),
        ["JSON_GET_NUMBER"] = ("rb_json_get_number", "int rb_json_get_number(const char *, const char *, double *);"),
        ["JSON_GET_BOOLEAN"] = ("rb_json_get_boolean", "int rb_json_get_boolean(const char *, const char *, int *);"),
        ["JSON_ENCODE_STRING"] = ("rb_json_encode_string", "int rb_json_encode_string(const char *, char *, size_t);"),
        ["JSON_WRITE_STRING_FILE"] = ("rb_json_write_string_file", "int rb_json_write_string_file(const char *, const char *, const char *);"),
        ["DATETIME_NOW"] = ("rb_datetime_now", "double rb_datetime_now(void);"),
        ["KEYBOARD_READ_CHARACTER"] = ("rb_keyboard_read_character", "const char *rb_keyboard_read_character(void);"),
        ["DATETIME_FORMAT"] = ("rb_datetime_format", "int rb_datetime_format(double, const char *, char *, size_t, int);"),
        ["DATETIME_PARSE_ISO8601"] = ("rb_datetime_parse_iso8601", "int rb_datetime_parse_iso8601(const char *, double *);"),
        ["rb_console_write_text"] = ("rb_console_write_text", "void rb_console_write_text(const char *);"),
        ["rb_console_write_integer"] = ("rb_console_write_integer", "void rb_console_write_integer(int, int);"),
        ["rb_console_newline"] = ("rb_console_newline", "void rb_console_newline(void);"),
        ["rb_console_read_number"] = ("rb_console_read_number", "int rb_console_read_number(double *);"),
        ["CRYPTO_BASE64_ENCODE"] = ("rb_crypto_base64_encode", "int rb_crypto_base64_encode(const unsigned char *, size_t, char *, size_t);"),
        ["CRYPTO_BASE64_DECODE"] = ("rb_crypto_base64_decode", "int rb_crypto_base64_decode(const char *, unsigned char *, size_t, size_t *);"),
        ["CRYPTO_HEX_ENCODE"] = ("rb_crypto_hex_encode", "int rb_crypto_hex_encode(const unsigned char *, size_t, char *, size_t);"),
        ["CRYPTO_HEX_DECODE"] = ("rb_crypto_hex_decode", "int rb_crypto_hex_decode(const char *, unsigned char *, size_t, size_t *);"),
        ["CRYPTO_SHA1"] = ("rb_crypto_sha1", "int rb_crypto_sha1(const unsigned char *, size_t, char *, size_t);"),
        ["CRYPTO_SHA224"] = ("rb_crypto_sha224", "int rb_crypto_sha224(const unsigned char *, size_t, char *, size_t);"),
        ["CRYPTO_SHA256"] = ("rb_crypto_sha256", "int rb_crypto_sha256(const unsigned char *, size_t, char *, size_t);"),
        ["CRYPTO_CRC32"] = ("rb_crypto_crc32", "uint32_t rb_crypto_crc32(const unsigned char *, size_t);"),
        ["PARSE_INT64"] = ("rb_integer_parse_i64", "int rb_integer_parse_i64(const char *, int64_t *);"),
        ["PARSE_UINT64"] = ("rb_integer_parse_u64", "int rb_integer_parse_u64(const char *, uint64_t *);"),
        ["FORMAT_INT64"] = ("rb_integer_format_i64", "int rb_integer_format_i64(int64_t, char *, size_t);"),
        ["FORMAT_UINT64"] = ("rb_integer_format_u64", "int rb_integer_format_u64(uint64_t, char *, size_t);"),
        ["PARSE_REAL"] = ("rb_float_parse", "int rb_float_parse(const char *, double *);"),
        ["FORMAT_REAL"] = ("rb_float_format", "int rb_float_format(double, int, char *, size_t);"),
        ["PARSE_BOOLEAN"] = ("rb_boolean_parse", "int rb_boolean_parse(const char *, int *);"),
        ["BOOLEAN_TEXT"] = ("rb_boolean_format", "const char *rb_boolean_format(int);"),
        ["STRING_LENGTH"] = ("rb_string_length", "size_t rb_string_length(const char *);"),
        ["STRING_COPY"] = ("rb_string_copy", "int rb_string_copy(char *, size_t, const char *);"),
        ["STRING_CONCAT"] = ("rb_string_concat", "int rb_string_concat(char *, size_t, const char *, const char *);"),
        ["STRING_EQUALS"] = ("rb_string_equals", "int rb_string_equals(const char *, const char *);"),
        ["STRING_UTF8_VALID"] = ("rb_string_utf8_valid", "int rb_string_utf8_valid(const char *);"),
        ["REGEX_MATCH"] = ("rb_regex_match", "int rb_regex_match(const char *, const char *);"),
        ["REGEX_SEARCH"] = ("rb_regex_search", "int rb_regex_search(const char *, const char *);"),
        ["RANDOM_SEED"] = ("rb_random_seed", "int rb_random_seed(uint64_t);"),
        ["RANDOM_UINT32"] = ("rb_random_u32", "uint32_t rb_random_u32(void);"),
        ["RANDOM_RANGE"] = ("rb_random_range", "int32_t rb_random_range(int32_t, int32_t);"),
        ["RANDOM_REAL"] = ("rb_random_real", "double rb_random_real(void);"),
    };

    /// <summary>
    /// Full token list from Lex. Its last entry is always the End token, which Advance never moves
    /// past.
    /// </summary>
    private readonly IReadOnlyList<RatToken> _tokens;
    private int _position;
    /// <summary>
    /// Nesting level used by WriteLine. Each Parse method that raises it lowers it again before
    /// returning.
    /// </summary>
    private int _indent;
    /// <summary>
    /// #define lines collected by ParseDefine. They are emitted before main rather than inside it.
    /// </summary>
    private readonly StringBuilder _directives = new();
    private readonly StringBuilder _output = new();
    /// <summary>
    /// Set only by Translate after parsing, from a scan of every token.
    /// </summary>
    private bool _usesStdio;
    private bool _usesStdlib;
    private bool _usesString;
    private bool _usesMath;

    /// <summary>
    /// Lexing happens here, so an unterminated comment or literal throws at construction, before
    /// Translate is called.
    /// </summary>
    public RatforTranslator(string source) => _tokens = Lex(source);

    /// <summary>
    /// Parses all statements into _output, then builds the prologue of includes, helper prototypes
    /// and defines, and wraps the statements in int main(void). A syntax error anywhere surfaces as
    /// a LanguageSyntaxException from Fail before any text is returned.
    /// </summary>
    public string Translate()
    {
        while (Current.Kind != RatTokenKind.End)
        {
            SkipNewLines();
            if (Current.Kind == RatTokenKind.End)
                break;
            ParseStatement();
        }

        // Headers are chosen by spotting well-known library names among all the tokens, so a name
        // in a condition, a return value or a define replacement counts too. A name not on these
        // lists gets no include.
        _usesStdio = _tokens.Any(token => token.Text is "printf" or "fprintf" or "puts" or "getchar" or "putchar" or "scanf" or "fopen" or "fclose"
            or "fwrite" or "fread" or "fgetc" or "fgets" or "fputc" or "fputs" or "perror" or "FILE");
        // A string token keeps its quotes, so its text never equals one of these bare names and a
        // name inside a literal is not counted.
        _usesStdlib = _tokens.Any(token => token.Text is "malloc" or "calloc" or "realloc" or "free" or "exit" or "atof" or "atoi" or "strtod" or "strtol");
        _usesString = _tokens.Any(token => token.Text is "strcmp" or "strncmp" or "strcpy" or "strncpy" or "strcat" or "strlen" or "memcpy" or "memset");
        _usesMath = _tokens.Any(token => token.Text is "sqrt" or "pow" or "sin" or "cos" or "tan" or "fabs" or "floor" or "ceil");

        StringBuilder prologue = new();
        if (_usesStdio) prologue.AppendLine("#include <stdio.h>");
        if (_usesStdlib) prologue.AppendLine("#include <stdlib.h>");
        if (_usesString) prologue.AppendLine("#include <string.h>");
        if (_usesMath) prologue.AppendLine("#include <math.h>");
        // Only an identifier directly followed by "(" counts. This is the same test Render uses to
        // rename it, so every renamed helper gets a prototype. Calls inside define replacements
        // are found as well, because the scan covers all tokens.
        RatToken[] usedBuiltins = _tokens.Select((token, index) => (token, index))
                                       .Where(item => item.token.Kind == RatTokenKind.Identifier
                                           && Builtins.ContainsKey(item.token.Text)
                                           && item.index + 1 < _tokens.Count
                                           && _tokens[item.index + 1].Text == "(")
                                        .Select(item => item.token)
                                        .ToArray();
        // Several calls to one helper yield a single prototype.
        string[] builtinFunctions = usedBuiltins.Select(token => Builtins[token.Text].Function)
                                                .Distinct(StringComparer.Ordinal)
                                                .ToArray();
        // The headers come from the prototype text itself. A size_t in any used prototype pulls in
        // stddef.h, and any 64- or 32-bit fixed type pulls in stdint.h ("int64_t" also matches
        // "uint64_t", and "int32_t" matches "uint32_t").
        bool usesSizeType = usedBuiltins.Any(token => Builtins[token.Text].Prototype.Contains("size_t", StringComparison.Ordinal));
        bool usesFixedWidthInteger = usedBuiltins.Any(token => Builtins[token.Text].Prototype.Contains("int64_t", StringComparison.Ordinal)
                                                              || Builtins[token.Text].Prototype.Contains("int32_t", StringComparison.Ordinal));
        if (usesSizeType) prologue.AppendLine("#include <stddef.h>");
        if (usesFixedWidthInteger) prologue.AppendLine("#include <stdint.h>");
        foreach (string function in builtinFunctions)
            prologue.AppendLine("static " + Builtins.First(pair => pair.Value.Function == function).Value.Prototype);
        // A blank line separates the prologue from main. With neither defines nor includes, main
        // starts the text.
        if (_directives.Length > 0)
        {
            prologue.Append(_directives);
            prologue.AppendLine();
        }
        else if (prologue.Length > 0)
        {
            prologue.AppendLine();
        }

        prologue.AppendLine("int main(void)");
        prologue.AppendLine("{");
        prologue.Append(_output);
        prologue.AppendLine("}");
        return prologue.ToString();
    }

    /// <summary>
    /// Dispatches on the first token. Keywords match in any case through IsWord, so "IF" starts an
    /// if. Anything not recognized falls through to ParseSimpleStatement.
    /// </summary>
    private void ParseStatement()
    {
        SkipNewLines();
        if (Current.Kind == RatTokenKind.End)
            return;
        if (Is("{"))
        {
            ParseBlock();
            return;
        }

        if (IsWord("define")) { ParseDefine(); return; }
        if (IsWord("if")) { ParseIf(); return; }
        if (IsWord("while")) { ParseWhile(); return; }
        if (IsWord("for")) { ParseFor(); return; }
        if (IsWord("do")) { ParseDoWhile(); return; }
        if (IsWord("switch")) { ParseSwitch(); return; }
        // Fail throws, so a case or default found here never reaches the code below.
        if (IsWord("case") || IsWord("default")) Fail("case/default is only valid inside switch.", Current);
        if (IsWord("break") || IsWord("next") || IsWord("continue") || IsWord("return"))
        {
            string keyword = Take().Text;
            // "next" is the loop-continue keyword in the source language. C has no such keyword,
            // so it becomes "continue". Keywords match in any case, and C needs them in lower case.
            string translatedKeyword = keyword.Equals("next", StringComparison.OrdinalIgnoreCase) ? "continue" : keyword.ToLowerInvariant();
            if (keyword.Equals("return", StringComparison.OrdinalIgnoreCase))
            {
                List<RatToken> value = [];
                // The return value runs to the end of the line, a semicolon, or a closing brace.
                // The brace belongs to the enclosing block and is left for it. For example,
                // "return x+1" writes "return x+1;".
                while (Current.Kind != RatTokenKind.NewLine && Current.Kind != RatTokenKind.End && !Is(";") && !Is("}"))
                    value.Add(Take());
                if (Is(";")) Advance();
                // A bare return becomes "return 0;" because every statement ends up inside int
                // main.
                WriteLine(value.Count == 0 ? "return 0;" : "return " + Render(value) + ";");
                return;
            }

            // Other jump words take nothing after them. An optional semicolon is consumed, while a
            // newline, End or "}" is left in place for the caller.
            if (Current.Text == ";") Advance();
            else if (Current.Kind != RatTokenKind.NewLine && Current.Kind != RatTokenKind.End && Current.Text != "}")
                Fail("Unexpected token after '" + keyword + "'.", Current);
            WriteLine(translatedKeyword + ";");
            return;
        }

        ParseSimpleStatement();
    }

    /// <summary>
    /// Writes the braces itself and indents the contents one level. Inner statements are parsed
    /// until the matching "}", and nested blocks recurse through ParseStatement.
    /// </summary>
    private void ParseBlock()
    {
        Expect("{");
        WriteLine("{");
        _indent++;
        SkipNewLines();
        while (!Is("}") && Current.Kind != RatTokenKind.End)
        {
            if (IsWord("case") || IsWord("default")) break;
            ParseStatement();
            SkipNewLines();
        }
        if (!Is("}")) Fail("Expected '}' to close block.", Current);
        Expect("}");
        _indent--;
        WriteLine("}");
    }

    private void ParseIf()
    {
        Advance();
        string condition = ParseParenthesizedExpression("if");
        WriteLine("if (" + condition + ")");
        ParseControlledStatement();
        SkipNewLines();
        // Newlines are skipped before checking for else, so an else on the next line still pairs
        // with this if.
        if (IsWord("else"))
        {
            Advance();
            WriteLine("else");
            ParseControlledStatement();
        }
    }

    private void ParseWhile()
    {
        Advance();
        string condition = ParseParenthesizedExpression("while");
        WriteLine("while (" + condition + ")");
        ParseControlledStatement();
    }

    /// <summary>
    /// The parenthesized text is passed through whole, semicolons included. For example, "for (i =
    /// 1; i &lt;= n; i = i + 1)" becomes "for (i=1;i&lt;=n;i=i+1)".
    /// </summary>
    private void ParseFor()
    {
        Advance();
        string control = ParseParenthesizedExpression("for");
        WriteLine("for (" + control + ")");
        ParseControlledStatement();
    }

    /// <summary>
    /// The body comes first, then a required while with its condition. A trailing semicolon is
    /// optional in the source but always written.
    /// </summary>
    private void ParseDoWhile()
    {
        Advance();
        WriteLine("do");
        ParseControlledStatement();
        SkipNewLines();
        if (!IsWord("while")) Fail("Expected 'while' after do-body.", Current);
        Advance();
        string condition = ParseParenthesizedExpression("while");
        if (Is(";")) Advance();
        WriteLine("while (" + condition + ");");
    }

    /// <summary>
    /// Case labels and their statements are written at the same indent inside the switch braces.
    /// Statements after a label are parsed one at a time until the next case, default or "}".
    /// </summary>
    private void ParseSwitch()
    {
        Advance();
        string selector = ParseParenthesizedExpression("switch");
        SkipNewLines();
        Expect("{");
        WriteLine("switch (" + selector + ")");
        WriteLine("{");
        _indent++;
        SkipNewLines();
        // Becomes true at the first label. Before that, any statement is rejected.
        bool insideCase = false;
        while (!Is("}") && Current.Kind != RatTokenKind.End)
        {
            if (IsWord("case"))
            {
                Advance();
                string label = ReadUntilColon();
                WriteLine("case " + label + ":");
                insideCase = true;
                SkipNewLines();
            }
            else if (IsWord("default"))
            {
                Advance();
                Expect(":");
                WriteLine("default:");
                insideCase = true;
                SkipNewLines();
            }
            else
            {
                if (!insideCase) Fail("A switch body must begin with case or default.", Current);
                ParseStatement();
                SkipNewLines();
            }
        }
        if (!Is("}")) Fail("Expected '}' to close switch.", Current);
        Expect("}");
        _indent--;
        WriteLine("}");
    }

    /// <summary>
    /// Collects the case value up to the first colon outside parentheses or brackets. For example,
    /// "case f(a ? 1 : 2):" keeps the inner colon because nested is 1 when it is reached.
    /// </summary>
    private string ReadUntilColon()
    {
        List<RatToken> label = [];
        int nested = 0;
        while (Current.Kind != RatTokenKind.End)
        {
            if (Current.Text == "(" || Current.Text == "[") nested++;
            if (Current.Text == ")" || Current.Text == "]") nested--;
            if (Current.Text == ":" && nested == 0) break;
            // The label must finish on its own line, so reaching a newline before the colon fails.
            if (Current.Kind == RatTokenKind.NewLine) Fail("Expected ':' after case value.", Current);
            label.Add(Take());
        }
        if (label.Count == 0) Fail("Case label requires a value.", Current);
        Expect(":");
        return Render(label);
    }

    /// <summary>
    /// A braced body is written by ParseBlock at the current level. A single statement is instead
    /// indented one level under its header.
    /// </summary>
    private void ParseControlledStatement()
    {
        SkipNewLines();
        if (Is("{"))
        {
            ParseBlock();
            return;
        }

        _indent++;
        ParseStatement();
        _indent--;
    }

    /// <summary>
    /// Consumes from "(" through its matching ")" and returns the rendered inside. The closing
    /// parenthesis is taken but not kept. owner only names the construct in error messages.
    /// </summary>
    private string ParseParenthesizedExpression(string owner)
    {
        SkipNewLines();
        Expect("(");
        List<RatToken> tokens = [];
        // Starts at one for the "(" that Expect just consumed. Reaching zero means the matching
        // ")" was taken.
        int nested = 1;
        while (Current.Kind != RatTokenKind.End && nested > 0)
        {
            RatToken token = Take();
            if (token.Text == "(") nested++;
            if (token.Text == ")") nested--;
            if (nested > 0) tokens.Add(token);
        }
        // Because Advance stops at End, running out of tokens leaves the loop with nested still
        // above zero.
        if (nested != 0) Fail("Unclosed " + owner + " condition.", Current);
        if (tokens.Count == 0) Fail(owner + " condition cannot be empty.", Previous);
        return Render(tokens);
    }

    /// <summary>
    /// Reads the rest of the line after the define keyword and turns both accepted forms into
    /// "#define NAME replacement". For example, "define(MAX, 10)" yields "#define MAX 10".
    /// </summary>
    private void ParseDefine()
    {
        RatToken defineToken = Take();
        List<RatToken> definition = [];
        while (Current.Kind != RatTokenKind.NewLine && Current.Kind != RatTokenKind.End)
            definition.Add(Take());
        if (Current.Kind == RatTokenKind.NewLine) Advance();
        if (definition.Count < 2 || (definition[0].Text != "(" && definition[0].Kind != RatTokenKind.Identifier))
            Fail("define syntax is 'define NAME replacement' or 'define(NAME, replacement)'.", defineToken);

        if (definition[0].Text == "(")
        {
            if (definition.Count < 5 || definition[1].Kind != RatTokenKind.Identifier || definition[2].Text != "," || definition[^1].Text != ")")
                Fail("define(...) requires a name, comma, replacement, and closing parenthesis.", defineToken);
            // Drops the outer parentheses, leaving name, comma and replacement. For example, "(
            // MAX , 10 )" becomes "MAX , 10" before the comma is removed.
            definition = definition.Skip(1).Take(definition.Count - 2).ToList();
            int comma = definition.FindIndex(token => token.Text == ",");
            if (comma != 1)
                Fail("Function-like define macros are not supported.", defineToken);
            definition.RemoveAt(comma);
        }

        string name = definition[0].Text;
        if (!Regex.IsMatch(name, "^[A-Za-z_][A-Za-z0-9_]*$"))
            Fail("Invalid macro name.", definition[0]);
        // The replacement goes through Render, so dotted operators inside it are converted as
        // well. For example, "define(ON, .true.)" gives "#define ON 1".
        string replacement = Render(definition.Skip(1));
        if (string.IsNullOrWhiteSpace(replacement)) Fail("A define replacement cannot be empty.", defineToken);
        _directives.AppendLine($"#define {name} {replacement}");
    }

    /// <summary>
    /// Collects one expression statement up to a semicolon or newline at the outer level, so an
    /// open parenthesis or bracket lets it run onto later lines. A brace opened after the first
    /// token, as in an initializer list, is tracked so that its inner semicolons do not end the
    /// statement.
    /// </summary>
    private void ParseSimpleStatement()
    {
        List<RatToken> tokens = [];
        int depth = 0, brackets = 0, braces = 0;
        while (Current.Kind != RatTokenKind.End)
        {
            if (Current.Text == "(") depth++;
            if (Current.Text == ")") depth--;
            if (Current.Text == "[") brackets++;
            if (Current.Text == "]") brackets--;
            if (Current.Text == "{" && tokens.Count > 0) braces++;
            if (Current.Text == "}" && braces > 0) { braces--; tokens.Add(Take()); continue; }
            if (Current.Text == ";" && depth == 0 && brackets == 0 && braces == 0) { Advance(); break; }
            if (Current.Kind == RatTokenKind.NewLine && depth == 0 && brackets == 0 && braces == 0) { Advance(); break; }
            // A "}" at the outer level belongs to the enclosing block. It is left unconsumed so
            // the block can close, which allows "{ x = 1 }" without a semicolon.
            if (Current.Text == "}" && depth == 0 && brackets == 0 && braces == 0) break;
            if (depth < 0 || brackets < 0) Fail("Unmatched closing delimiter.", Current);
            tokens.Add(Take());
        }
        if (tokens.Count == 0) Fail("Expected a statement.", Current);
        if (depth != 0 || brackets != 0) Fail("Unclosed expression delimiter.", tokens[0]);

        string line = Render(tokens);
        if (line.StartsWith("#", StringComparison.Ordinal)) Fail("Only define directives are supported.", tokens[0]);
        // Every simple statement gets exactly one semicolon, whether the source ended it with ";"
        // or with a newline.
        WriteLine(line + ";");
    }

    /// <summary>
    /// Joins tokens with no spaces, except where two pieces would otherwise fuse. For example, "int
    /// x" keeps its space, "1 .5" stays apart, "a + +b" does not become "a ++b", and "a / *p" does
    /// not open a comment.
    /// </summary>
    private static string Render(IEnumerable<RatToken> tokens)
    {
        RatToken[] values = tokens.ToArray();
        StringBuilder sb = new();
        string? previous = null;
        for (int index = 0; index < values.Length; index++)
        {
            RatToken token = values[index];
            bool functionCall = token.Kind == RatTokenKind.Identifier && index + 1 < values.Length && values[index + 1].Text == "(";
            // Dotted operators are replaced wherever they appear. A helper name is replaced only
            // when it is called, so "ARG(2)" becomes "rb_args_get(2)" while a bare ARG stays as
            // written.
            string text = Operators.TryGetValue(token.Text, out string? op) ? op
                : functionCall && Builtins.TryGetValue(token.Text, out (string Function, string Prototype) builtin) ? builtin.Function
                    : token.Text;
            // Spacing is decided on the already-replaced text. For example, "a .and. b" renders as
            // "a&&b", while "unsigned x" keeps one space because both sides are identifier
            // characters.
            bool needsSpace = previous is not null && ((IsIdentifierEnd(previous[^1]) && IsIdentifierStart(text[0]))
                || (char.IsDigit(previous[^1]) && (char.IsLetter(text[0]) || text[0] == '.'))
                || (previous[^1] == '.' && text[0] == '.')
                || ((previous[^1] is '+' or '-') && text[0] == previous[^1])
                || (previous[^1] == '/' && text[0] == '*'));
            if (needsSpace) sb.Append(' ');
            sb.Append(text);
            previous = text;
        }
        return sb.ToString();
    }

    private static bool IsIdentifierStart(char value) => char.IsLetter(value) || value == '_';
    private static bool IsIdentifierEnd(char value) => char.IsLetterOrDigit(value) || value == '_';

    /// <summary>
    /// Indents by four spaces per level of _indent.
    /// </summary>
    private void WriteLine(string text) => _output.Append(' ', _indent * 4).AppendLine(text);
    private void SkipNewLines() { while (Current.Kind == RatTokenKind.NewLine) Advance(); }
    private bool Is(string text) => Current.Text == text;
    private bool IsWord(string word) => Current.Kind == RatTokenKind.Identifier && Current.Text.Equals(word, StringComparison.OrdinalIgnoreCase);

    private void Expect(string text)
    {
        if (!Is(text)) Fail("Expected '" + text + "'.", Current);
        Advance();
    }

    /// <summary>
    /// Never moves past the last token, so at the end Current keeps returning End and every loop
    /// that tests for End stops.
    /// </summary>
    private void Advance() { if (_position < _tokens.Count - 1) _position++; }
    private RatToken Take() { RatToken token = Current; Advance(); return token; }
    private RatToken Current => _tokens[_position];
    /// <summary>
    /// Clamped at zero, so it is defined even before the first Advance.
    /// </summary>
    private RatToken Previous => _tokens[Math.Max(0, _position - 1)];

    /// <summary>
    /// Always throws, so code after a Fail call runs only when the check passed. The diagnostic
    /// carries the token's line and column, both counted from one.
    /// </summary>
    private static void Fail(string message, RatToken token) =>
        throw new LanguageSyntaxException(new LanguageDiagnostic(message, token.Line, token.Column, "Error"));

    /// <summary>
    /// Scans the text once, tracking line and column from one. It yields identifiers, numbers,
    /// literals, operators and one token per newline, followed by a single End token. Newlines are
    /// kept because they end statements, while spaces, tabs, carriage returns and comments are
    /// dropped.
    /// </summary>
    private static IReadOnlyList<RatToken> Lex(string source)
    {
        List<RatToken> tokens = [];
        int i = 0, line = 1, col = 1;
        while (i < source.Length)
        {
            char c = source[i];
            if (c is ' ' or '\t' or '\r') { i++; col++; continue; }
            if (c == '\n') { tokens.Add(new RatToken("\n", RatTokenKind.NewLine, line, col)); i++; line++; col = 1; continue; }
            if (c == '/' && i + 1 < source.Length && source[i + 1] == '/') { while (i < source.Length && source[i] != '\n') { i++; col++; } continue; }
            // A "#" drops the rest of its line like a line comment, so C-style directives never
            // reach the parser and defines must use the define keyword.
            if (c == '#') { while (i < source.Length && source[i] != '\n') { i++; col++; } continue; }
            // Newlines inside a block comment advance the line count but emit no NewLine token, so
            // a comment spanning lines does not end a statement.
            if (c == '/' && i + 1 < source.Length && source[i + 1] == '*')
            {
                int startLine = line, startColumn = col;
                i += 2; col += 2;
                bool closed = false;
                while (i < source.Length)
                {
                    if (source[i] == '*' && i + 1 < source.Length && source[i + 1] == '/')
                    {
                        i += 2; col += 2; closed = true; break;
                    }
                    if (source[i] == '\n')
                    {
                        i++; line++; col = 1;
                    }
                    else
                    {
                        i++; col++;
                    }
                }
                if (!closed)
                    throw new LanguageSyntaxException(new LanguageDiagnostic("Unterminated block comment.", startLine, startColumn, "Error"));
                continue;
            }
            int start = i, tokenLine = line, tokenColumn = col;
            if (char.IsLetter(c) || c == '_')
            {
                i++; col++;
                while (i < source.Length && (char.IsLetterOrDigit(source[i]) || source[i] == '_')) { i++; col++; }
                tokens.Add(new RatToken(source[start..i], RatTokenKind.Identifier, tokenLine, tokenColumn));
                continue;
            }
            // A dot starts a dotted operator when letters are followed by a closing dot, as in
            // ".lt.", or a number such as ".5". Otherwise the dot and any letters form one token,
            // so "a.b" lexes as "a" and ".b", which Render joins back into "a.b".
            if (c == '.')
            {
                i++; col++;
                while (i < source.Length && char.IsLetter(source[i])) { i++; col++; }
                if (i < source.Length && source[i] == '.')
                {
                    i++; col++;
                    tokens.Add(new RatToken(source[start..i], RatTokenKind.Operator, tokenLine, tokenColumn));
                    continue;
                }
                while (i < source.Length && char.IsDigit(source[i])) { i++; col++; }
                tokens.Add(new RatToken(source[start..i], RatTokenKind.Number, tokenLine, tokenColumn));
                continue;
            }
            if (char.IsDigit(c))
            {
                i++; col++;
                // Letters and dots are taken as part of the number to cover suffixes, hex digits
                // and decimals, as in "1.5f" or "0x1F". A dotted operator ends the number, so
                // "1.or.x" is "1", ".or." and "x".
                while (i < source.Length && (char.IsLetterOrDigit(source[i]) || source[i] == '.')
                    && !Operators.Keys.Any(key => source.AsSpan(i).StartsWith(key, StringComparison.OrdinalIgnoreCase))) { i++; col++; }
                // After an exponent letter one sign is taken, so "1e+5" lexes as "1e+" and "5",
                // and Render rejoins them without a space.
                if (i < source.Length && source[i] is '+' or '-' && i > start && source[i - 1] is 'E' or 'e') { i++; col++; }
                tokens.Add(new RatToken(source[start..i], RatTokenKind.Number, tokenLine, tokenColumn));
                continue;
            }
            // Both quote kinds are scanned the same way. A backslash skips the next character, so
            // an escaped quote does not close the literal. A newline or the end of text before the
            // closing quote is an error, and the token keeps its quotes.
            if (c is '"' or '\'')
            {
                char quote = c;
                i++; col++;
                bool closed = false;
                while (i < source.Length)
                {
                    if (source[i] == '\\' && i + 1 < source.Length) { i += 2; col += 2; continue; }
                    if (source[i] == quote) { i++; col++; closed = true; break; }
                    if (source[i] == '\n') break;
                    i++; col++;
                }
                if (!closed) throw new LanguageSyntaxException(new LanguageDiagnostic("Unterminated string or character literal.", tokenLine, tokenColumn, "Error"));
                tokens.Add(new RatToken(source[start..i], quote == '\'' ? RatTokenKind.Character : RatTokenKind.String, tokenLine, tokenColumn));
                continue;
            }
            // The fourteen two-character operators listed here are matched first, so "<=" is one
            // token. Anything else, including "->", becomes single-character tokens that Render
            // joins again.
            string op = i + 1 < source.Length && new[] { "==", "!=", "<=", "<<", ">=", ">>", "&&", "||", "++", "+=", "--", "-=", "*=", "/=" }.Contains(source.Substring(i, 2))
                ? source.Substring(i, 2) : c.ToString();
            i += op.Length; col += op.Length;
            tokens.Add(new RatToken(op, RatTokenKind.Operator, tokenLine, tokenColumn));
        }
        // The End token sits at the position after the last character, so errors at the end of
        // input point there.
        tokens.Add(new RatToken("<end>", RatTokenKind.End, line, col));
        return tokens;
    }
}
