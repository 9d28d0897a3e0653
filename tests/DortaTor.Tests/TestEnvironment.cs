using System.Runtime.CompilerServices;

// The tests share one config file, environment variables and the listing stand-in, so they run
// one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace DortaTor.Tests;

/// <summary>
/// Gives the test run a local application data folder of its own (on Linux, where it follows
/// XDG_DATA_HOME), and finds the repository's stand-ins.
/// </summary>
internal static class TestEnvironment
{
    public static string RepositoryRoot { get; } = FindRepositoryRoot();

    [ModuleInitializer]
    internal static void Initialize()
    {
        var dataHome = NewTempFolder();
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", dataHome);
    }

    public static string NewTempFolder()
    {
        var path = Path.Combine(Path.GetTempPath(), "dortator-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }

    public static string StubPath(params string[] parts) => Path.Combine([RepositoryRoot, "stubs", .. parts]);

    /// <summary>
    /// Waits until the file holds at least the given number of lines; the stand-ins are separate
    /// processes that write after the launcher returns.
    /// </summary>
    public static string[] WaitForLines(string path, int count)
    {
        var deadline = DateTime.UtcNow.AddSeconds(15);
        while (true)
        {
            var lines = File.Exists(path) ? File.ReadAllLines(path) : [];
            if (lines.Length >= count || DateTime.UtcNow > deadline)
            {
                return lines;
            }

            Thread.Sleep(50);
        }
    }

    private static string FindRepositoryRoot()
    {
        var current = new DirectoryInfo(AppContext.BaseDirectory);
        while (current is not null && !Directory.Exists(Path.Combine(current.FullName, "stubs")))
        {
            current = current.Parent;
        }

        return current?.FullName ?? throw new DirectoryNotFoundException("No stubs folder above the test output.");
    }
}
