/*
 * Used by both test classes. Output maps a project to its build folder, Start launches a process
 * with both pipes redirected, and Run waits for it and returns everything it printed.
 */
using System.Diagnostics;

namespace Program.Tests;

// Finds the built programs beside this test project and runs them as processes, as their users do.
static class Programs
{
    static readonly DirectoryInfo TestOutput = new(AppContext.BaseDirectory);

    /// <summary>
    /// Climbs five levels from the test's output folder to the repository root and reuses the
    /// test's configuration folder; for example, bin/Debug/net10.0 gives Debug.
    /// </summary>
    public static string Output(string project, string framework) =>
        Path.Combine(TestOutput.FullName, "../../../../..", project, "bin", TestOutput.Parent!.Name, framework);

    public static string TempFolder() => Directory.CreateTempSubdirectory("program-tests-").FullName;

    public static Process Start(string file, string arguments, string folder, params (string Name, string Value)[] environment)
    {
        var info = new ProcessStartInfo(file, arguments) { WorkingDirectory = folder, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var (name, value) in environment)
            info.Environment[name] = value;
        return Process.Start(info)!;
    }

    public static string Run(string file, string arguments, string folder, params (string Name, string Value)[] environment)
    {
        using var process = Start(file, arguments, folder, environment);
        // Stderr is drained asynchronously while stdout is read, so neither pipe fills up and
        // stalls the child.
        var error = process.StandardError.ReadToEndAsync();
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return output + error.Result;
    }
}
