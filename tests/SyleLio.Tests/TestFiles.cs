namespace SyleLio.Tests;

internal static class TestFiles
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
}
