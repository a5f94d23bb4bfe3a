/*
 * Tests the command-line entry end to end by writing Ratfor source into a fresh temporary folder,
 * calling Program.Main on that file with the console writers swapped for in-memory ones, and
 * checking the exit code, standard output and standard error. Two tests then hand the generated C
 * to the system C compiler in the same folder, so they need a "cc" on the path. Run and Execute
 * share that folder.
 */
using System.Diagnostics;
using Xunit;

namespace RatforCore.Tests;

/// <summary>
/// Runs the program as a user does: a Ratfor file in, standard output, standard error and the exit
/// code out. Kept in one class because the tests swap the process-wide console writers.
/// </summary>
public sealed class ProgramTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own folder.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("ratfor-").FullName;

    public void Dispose() => Directory.Delete(_folder, true);

    [Fact]
    public void TranslatesAProgramThatCompilesAndRuns()
    {
        (int exitCode, string c, _) = Run("""
            // sums 0..LIMIT-1, skipping 2 and 4
            define LIMIT 5
            define(STEP, 1)
            int i, total
            total = 0
            for (i = 0; i .lt. LIMIT; i = i + STEP) {
                if (i .eq. 2 .or. i .eq. 4)
                    next
                total = total + i
            }
            while (i .gt. 0 .and. total .gt. 0) {
                i = i - 1
                if (i .eq. 3) next
                printf("%d ", i)
            }
            do {
                i = i + 2
            } while (i .lt. 5)
            switch (total) {
                case 4:
                    printf("four\n")
                    break
                default:
                    printf("total %d\n", total)
            }
            if (i .le. 5) printf("small %d\n", i)
            else printf("big %d\n", i)
            """);

        // Traced: the for loop adds 1 and 3, so total is 4 and i is 5. The while loop prints 4,
        // skips 3, then prints 2, 1 and 0. The do loop raises i to 6. The switch prints "four",
        // and 6 is not at most 5, so "big 6" follows.
        Assert.Equal(0, exitCode);
        File.WriteAllText(Path.Combine(_folder, "program.c"), c);
        Execute("cc", "program.c -o program -lm");
        Assert.Equal("4 2 1 0 four\nbig 6\n", Execute(Path.Combine(_folder, "program"), ""));
    }

    [Fact]
    public void RenamesBuiltinCallsAndDeclaresEachOnce()
    {
        (int exitCode, string c, _) = Run("""
            int n
            n = STRING_LENGTH("abc") + STRING_LENGTH("de")
            if (n .eq. 5) n = RANDOM_SEED(42)
            """);

        Assert.Equal(0, exitCode);
        Assert.Contains("n=rb_string_length(\"abc\")+rb_string_length(\"de\");", c);
        Assert.Contains("n=rb_random_seed(42);", c);
        // Each builtin is called twice, but its declaration must appear exactly once.
        Assert.Single(c.Split('\n'), line => line == "static size_t rb_string_length(const char *);");
        Assert.Single(c.Split('\n'), line => line == "static int rb_random_seed(uint64_t);");
        // Exactly two "static " lines means nothing is declared beyond the two builtins used.
        Assert.Equal(2, c.Split('\n').Count(line => line.StartsWith("static ", StringComparison.Ordinal)));
        Assert.StartsWith("#include <stddef.h>\n#include <stdint.h>\n", c);
        File.WriteAllText(Path.Combine(_folder, "builtins.c"), c);
        // Only a syntax check, because the output declares the builtins without defining them.
        Execute("cc", "-fsyntax-only builtins.c");
    }

    [Fact]
    public void ReportsASyntaxErrorWithItsPosition()
    {
        (int exitCode, string c, string error) = Run("int x\nx = (1 + 2\n");

        Assert.Equal(1, exitCode);
        Assert.Equal("", c);
        // The reported name is the path exactly as passed to Main, followed by line, column,
        // severity and message.
        Assert.Equal(Path.Combine(_folder, "source.r") + ":2:1: Error: Unclosed expression delimiter.\n", error);
    }

    private (int ExitCode, string Output, string Error) Run(string source)
    {
        string path = Path.Combine(_folder, "source.r");
        File.WriteAllText(path, source);
        // The originals are kept and restored in finally, so later tests still write to the real
        // console even if Main throws.
        TextWriter output = Console.Out, error = Console.Error;
        StringWriter capturedOutput = new(), capturedError = new();
        Console.SetOut(capturedOutput);
        Console.SetError(capturedError);
        try
        {
            int exitCode = Program.Main([path]);
            return (exitCode, capturedOutput.ToString(), capturedError.ToString());
        }
        finally
        {
            Console.SetOut(output);
            Console.SetError(error);
        }
    }

    private string Execute(string command, string arguments)
    {
        using Process process = Process.Start(new ProcessStartInfo(command, arguments)
        {
            WorkingDirectory = _folder,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        })!;
        string output = process.StandardOutput.ReadToEnd();
        string error = process.StandardError.ReadToEnd();
        process.WaitForExit();
        // A failing command fails the test with its standard error text in the message.
        Assert.True(process.ExitCode == 0, command + " failed: " + error);
        return output;
    }
}
