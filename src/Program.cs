using LanguageCore;

namespace RatforCore;

/// <summary>
/// The command-line start: translates one Ratfor file and writes the C program to standard output.
/// </summary>
internal static class Program
{
    /// <summary>
    /// Returns 0 on success, 1 on a syntax error (reported as FILE:LINE:COLUMN on standard error)
    /// and 2 when no file is named.
    /// </summary>
    public static int Main(string[] args)
    {
        if (args.Length == 0)
        {
            Console.Error.WriteLine("usage: ratfor FILE");
            return 2;
        }

        try
        {
            Console.Write(new RatforTranslator(File.ReadAllText(args[0])).Translate());
            return 0;
        }
        catch (LanguageSyntaxException exception)
        {
            LanguageDiagnostic diagnostic = exception.Diagnostic;
            Console.Error.WriteLine($"{args[0]}:{diagnostic.Line}:{diagnostic.Column}: {diagnostic.Severity}: {diagnostic.Message}");
            return 1;
        }
    }
}
