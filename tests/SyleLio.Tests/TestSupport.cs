using Avalonia.Threading;
using Xunit;

namespace SyleLio.Tests;

internal static class TestSupport
{
    /// <summary>
    /// The project's root: the first folder above the test binaries that holds stubs/.
    /// </summary>
    public static readonly string Root = FindRoot();

    private static string FindRoot()
    {
        var folder = new DirectoryInfo(AppContext.BaseDirectory);
        while (!Directory.Exists(Path.Combine(folder.FullName, "stubs")))
            folder = folder.Parent!;
        return folder.FullName;
    }

    /// <summary>
    /// Runs the UI thread's jobs until the condition holds, for ten seconds at most.
    /// </summary>
    public static async Task Until(Func<bool> condition)
    {
        for (var waited = 0; !condition() && waited < 10_000; waited += 20)
        {
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(20);
        }
        Assert.True(condition());
    }
}
